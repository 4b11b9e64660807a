/*
 * Wraps an ILoggerFactory as a logging provider that turns warning-and-above entries into fixed
 * operator incident messages. Every logger it creates forwards to one shared category of the
 * wrapped factory, so the sinks see a single incident stream whatever the source. Each entry is
 * matched first by event id, then by source category, then by whether an exception is attached,
 * and unmatched entries are dropped. Only the fixed text and a rewritten event id are forwarded.
 */
using Microsoft.Extensions.Logging;

namespace EvmeTec.Operations;

internal sealed class OperationalIncidentProvider : ILoggerProvider
{
    private readonly ILoggerFactory _nativeSinks;
    public OperationalIncidentProvider(ILoggerFactory nativeSinks) => _nativeSinks = nativeSinks;
    public ILogger CreateLogger(string categoryName) => new IncidentLogger(categoryName, _nativeSinks.CreateLogger("EvmeTec.OperationalIncident"));
    /// <summary>
    /// Disposing the provider also disposes the wrapped factory, so the factory's lifetime ends
    /// with this provider's.
    /// </summary>
    public void Dispose() => _nativeSinks.Dispose();
    private sealed class IncidentLogger : ILogger
    {
        private const string LicenseValidationCategory = "EvmeTec.Operations.LicenseValidationWorker";
        private const string CertificateExpiryCategory = "EvmeTec.Operations.CertificateExpiryWorker";
        private readonly string _category; private readonly ILogger _target;
        public IncidentLogger(string category, ILogger target) { _category = category; _target = target; }
        /// <summary>
        /// Scopes are not tracked; callers get null and no scope data reaches the sinks.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Warning;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            // Listed event ids win over category, so a licence-worker entry with id 2105 gets the
            // queue-claim text. An unlisted id from any other category is forwarded only when an
            // exception is attached, and then it uses the shared startup failure summary.
            var text = id.Id switch
            {
                2105 => "Durable queue claim failed. Dispatch will retry; inspect protected queue storage and local evidence.",
                2106 => "Queue state transition failed after a Microsoft submission attempt. At-least-once retry and duplicate submission remain possible; inspect protected local evidence.",
                2107 => "Queue transition recovery failed. Startup reconciliation owns recovery of accepted mail; inspect durable storage before repair.",
                2108 => "Microsoft 365 dispatch is paused pending authorization configuration. Already accepted mail remains queued; inspect status and doctor.",
                2102 => "Microsoft 365 dispatch paused after a configuration failure. Accepted mail remains queued; inspect status and the affected message before repair.",
                2103 => "A queued message reached terminal delivery failure. Inspect the dead message and retained evidence; repair the cause before deliberate retry or deletion.",
                2200 => "SMTP durable persistence failed; this transaction was not accepted. Inspect protected queue storage and free space before retrying.",
                2110 => "Structured logging degraded. Inspect protected log storage access and free space; logging failure does not undo durable SMTP acceptance.",
                2112 => "SMTP listener unavailable after startup. New submissions cannot be accepted; already accepted mail remains durable. Inspect host networking and repair before restarting.",
                _ when _category == LicenseValidationCategory => "Licence validation requires attention. Inspect cached entitlement status; accepted mail is independent of new-intake licensing.",
                _ when _category == CertificateExpiryCategory => "Configured certificate requires attention. Inspect certificate status and expiry; preserve accepted mail while repairing identity.",
                _ when exception is not null => StartupEvidence.FailureSummary,
                _ => null
            };
            if (text is null) return;
            // A listed id is kept unchanged. Otherwise the licence worker gets 2115, the
            // certificate worker gets 2116, and everything else gets the startup failure id. For
            // example, an unlisted warning from the certificate worker goes out as 2116 with the
            // certificate text.
            var incidentId = id.Id is 2102 or 2103 or 2105 or 2106 or 2107 or 2108 or 2110 or 2112 or 2200 ? id.Id : _category == LicenseValidationCategory ? 2115 : _category == CertificateExpiryCategory ? 2116 : StartupEvidence.FailureEventId;
            // The exception is passed as null and the formatter returns the fixed text, so neither
            // exception details nor the caller's message reach the sinks. A throwing sink is
            // swallowed so logging cannot fail the caller.
            try { _target.Log(level, new EventId(incidentId), text, null, (_, _) => text); } catch { /* best-effort incident export */ }
        }
    }
}
