/*
 * Turns each log call into one flat JSON object with a fixed set of keys, strips credential
 * material and (outside diagnostic mode) email addresses, and appends it as a single line to a
 * rolling file through a Serilog pipeline that is created on first use. Every logger handed out
 * shares the provider's Write and RecordFailure callbacks, so all categories go through one lock
 * and one file sink. A failed write, an oversized record or an exception while building a record
 * marks the provider degraded and records when that happened. On Windows it also raises a
 * throttled event-log warning. The next successful write clears the degraded flag.
 */
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Parsing;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace EvmeTec.Operations;

public sealed class JsonFileLoggerProvider(string path, Func<bool>? diagnosticModeEnabled = null) : ILoggerProvider, ISupportExternalScope
{
    private readonly object gate = new();
    /// <summary>
    /// A null callback means diagnostic mode is always off, so email redaction always applies.
    /// </summary>
    private readonly Func<bool> diagnosticModeEnabled = diagnosticModeEnabled ?? (() => false);
    private static readonly Regex EmailAddress = new(
        @"(?<![\w.+-])[\w.!#$%&'*+/=?^`{|}~-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex SensitivePropertyName = new(
        "(?:password|passphrase|secret|token|private.?key|authorization|credential|license.?key)",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private Logger? fileSink;
    private long failureSequence;
    private long lastFailureTicks;
    private long lastWarningTicks;
    /// <summary>
    /// 0 or 1, accessed only through Volatile so readers on any thread see the latest flag.
    /// </summary>
    private int degraded;
    private IExternalScopeProvider scopeProvider = new LoggerExternalScopeProvider();
    public bool IsDegraded => Volatile.Read(ref degraded) != 0;
    /// <summary>
    /// Zero means no failure has been recorded yet, reported as null; stored ticks are UTC, hence
    /// the zero offset.
    /// </summary>
    public DateTimeOffset? LastFailureAt => Interlocked.Read(ref lastFailureTicks) is { } ticks && ticks > 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    /// <summary>
    /// Scope provider is passed as a getter so loggers created before SetScopeProvider still use
    /// the replacement.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new JsonFileLogger(
        categoryName,
        () => scopeProvider,
        diagnosticModeEnabled,
        Write,
        RecordFailure);


    public void SetScopeProvider(IExternalScopeProvider provider) => scopeProvider = provider;

    public void Dispose()
    {
        lock (gate) { fileSink?.Dispose(); fileSink = null; }
    }

    private void Write(string redactedJson)
    {
        // Records over 256 KiB (262144 UTF-8 bytes) are dropped and counted as a failure before
        // taking the lock.
        if (Encoding.UTF8.GetByteCount(redactedJson) > 256 * 1024) { RecordFailure(); return; }

        lock (gate)
        {
            // Sink is built lazily and rebuilt after a failed write; files roll daily or at 10
            // MiB, keeping at most 2 files and 7 days.
            fileSink ??= new LoggerConfiguration()
            .WriteTo.Fallible(sink => sink.File(
                    new SchemaFormatter(),
                    path,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 2,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 10L * 1024L * 1024L,
                    retainedFileTimeLimit: TimeSpan.FromDays(7)),
                new FailureListener(RecordFailure))
            .CreateLogger();
            // Snapshot of the failure counter so a failure reported by the listener, or by another
            // thread, during this write can be detected.
            var observedFailures = Interlocked.Read(ref failureSequence);
            fileSink.Write(new LogEvent(
                DateTimeOffset.UtcNow,
                LogEventLevel.Information,
                null,
                new MessageTemplateParser().Parse("{RedactedJson}"),
                [new LogEventProperty("RedactedJson", new ScalarValue(redactedJson))]));
            // No new failure means the file path works again, so the degraded flag is cleared.
            if (observedFailures == Interlocked.Read(ref failureSequence)) { Volatile.Write(ref degraded, 0); return; }
            // The sink is discarded after a failure so the next Write opens the file afresh.
            fileSink.Dispose(); fileSink = null;
        }
    }

    private void RecordFailure()
    {
        Interlocked.Increment(ref failureSequence);
        Volatile.Write(ref degraded, 1);
        var now = DateTimeOffset.UtcNow.UtcTicks;
        Interlocked.Exchange(ref lastFailureTicks, now);
        var previous = Interlocked.Read(ref lastWarningTicks);
        // Warns at most once per 5 minutes; the first failure always warns because
        // lastWarningTicks starts at 0, and the compare-exchange lets only one racing thread win.
        if (now - previous < TimeSpan.FromMinutes(5).Ticks || Interlocked.CompareExchange(ref lastWarningTicks, now, previous) != previous) return;
        if (!OperatingSystem.IsWindows()) return;
        // Event-log errors are swallowed so reporting a failure never throws.
        try { System.Diagnostics.EventLog.WriteEntry("evmetec", "Structured logging degraded. Check protected log storage access and free disk space. Mail acceptance is not changed by this warning.", System.Diagnostics.EventLogEntryType.Warning, 2110); }
        catch { }
    }

    private sealed class SchemaFormatter : ITextFormatter
    {
        /// <summary>
        /// Writes the already-serialized JSON as one line, ignoring the message template.
        /// </summary>
        public void Format(LogEvent logEvent, TextWriter output) => output.WriteLine(((ScalarValue)logEvent.Properties["RedactedJson"]).Value);
    }

    private sealed class FailureListener(Action failed) : ILoggingFailureListener
    {
        /// <summary>
        /// Every kind of sink failure is reported the same way, through the provider's
        /// RecordFailure.
        /// </summary>
        public void OnLoggingFailed(object? sender, LoggingFailureKind kind, string message,
            IReadOnlyCollection<LogEvent>? events, Exception? exception) => failed();
    }

    private sealed class JsonFileLogger(string category, Func<IExternalScopeProvider> scopeProvider, Func<bool> diagnosticModeEnabled,
        Action<string> write, Action failed) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) => scopeProvider().Push(state);
        /// <summary>
        /// Debug and Trace are always dropped.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            try
            {
                // Any non-null property that is not a simple scalar makes the formatted message
                // untrusted, so it is replaced by a fixed text.
                var unsupportedStateProperties = state is IEnumerable<KeyValuePair<string, object?>>
                          properties && properties.Any(property => property.Key != "{OriginalFormat}" &&
                              property.Value is not null && !IsSupportedScalar(property.Value));
                // Known fields start as null so every line has the same keys; matching state or
                // scope properties overwrite them after Normalize.
                var entry = new Dictionary<string, object?>
                {
                    ["timestamp"] = DateTimeOffset.UtcNow,
                    ["level"] = logLevel.ToString(),
                    ["event"] = eventId.Name ?? eventId.Id.ToString(),
                    ["event_id"] = eventId.Id,
                    ["category"] = category,
                    ["device_id"] = null,
                    ["message_id"] = null,
                    ["queue_state"] = null,
                    ["duration_ms"] = null,
                    ["attempt"] = null,
                    ["graph_status"] = null,
                    ["request_id"] = null,
                    ["client_request_id"] = null,
                    ["retry_classification"] = null,
                    ["message"] = exception is null ? unsupportedStateProperties ? "Structured event contains unsupported values; inspect safe scalar properties." : formatter(state, null) : "Operation failed; exception content is not recorded. Inspect the event category and type for the owning boundary.",
                    ["exception"] = exception?.GetType().Name
                };
                // With an exception, scopes and state are skipped entirely and only the exception
                // type name is kept.
                if (exception is null)
                {
                    scopeProvider().ForEachScope((scope, target) => AddProperties(target, scope), entry);
                    // State goes in after scopes, so a state property replaces a scope property
                    // with the same key.
                    AddProperties(entry, state);
                }

                // Secret redaction runs before email redaction and applies even in diagnostic
                // mode.
                RedactSecrets(entry);
                if (!diagnosticModeEnabled())
                    RedactEmailAddresses(entry);
                write(JsonSerializer.Serialize(entry));
            }
            catch { failed(); }
        }

        private static void RedactEmailAddresses(Dictionary<string, object?> entry)
        {
            // Iterates a snapshot of the keys so values can be replaced inside the loop; only
            // string values are scanned.
            foreach (var key in entry.Keys.ToArray())
                if (entry[key] is string value)
                    entry[key] = EmailAddress.Replace(value, "[REDACTED_EMAIL]");
        }

        private static void RedactSecrets(Dictionary<string, object?> entry)
        {
            foreach (var key in entry.Keys.ToArray())
            {
                // A sensitive key hides its whole value whatever its type, e.g. "ApiToken" or
                // "private_key" become "[REDACTED]".
                if (SensitivePropertyName.IsMatch(key)) { entry[key] = "[REDACTED]"; continue; }
                if (entry[key] is string value) entry[key] = RedactSecretPatterns(value);
            }
        }

        private static string RedactSecretPatterns(string value) =>
            SensitiveText.CredentialMaterial(value);

        private static void AddProperties(Dictionary<string, object?> entry, object? state)
        {
            // Non-enumerable state (a plain string or object) contributes no properties.
            if (state is not IEnumerable<KeyValuePair<string, object?>> properties) return;
            foreach (var property in properties)
                if (property.Key != "{OriginalFormat}" && property.Value is not null)
                    entry[Normalize(property.Key)] = IsSupportedScalar(property.Value) ? property.Value : "[UNSUPPORTED]";
        }

        /// <summary>
        /// Enums, char and other types are not listed and so count as unsupported.
        /// </summary>
        private static bool IsSupportedScalar(object value) => value is string or bool or byte or sbyte or short or ushort
            or int or uint or long or ulong or float or double or decimal or Guid or DateTime or DateTimeOffset or TimeSpan;

        /// <summary>
        /// Maps the nine known PascalCase names to the fixed snake_case keys; other keys pass
        /// through unchanged.
        /// </summary>
        private static string Normalize(string key) => key switch
        {
            "DeviceId" => "device_id",
            "MessageId" => "message_id",
            "QueueState" => "queue_state",
            "DurationMs" => "duration_ms",
            "Attempt" => "attempt",
            "GraphStatus" => "graph_status",
            "RequestId" => "request_id",
            "ClientRequestId" => "client_request_id",
            "RetryClassification" => "retry_classification",
            _ => key
        };
    }
}
