/*
 * Background service that dispatches queued items through the Graph transport. It keeps a
 * configuration-blocked flag, which PausedBy turns into a status message. Logging calls and log
 * scopes are wrapped so that failures inside logging are swallowed rather than interrupting
 * dispatch.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EvmeTec.Storage;

namespace EvmeTec.Graph;

public sealed partial class QueueDispatcher(QueueStore queueStore, GraphTransport graphTransport, AppConfiguration configuration, ILogger<QueueDispatcher> logger) : BackgroundService
{
    /// <summary>
    /// The field is volatile so that PausedBy readers on other threads see the latest value.
    /// </summary>
    private volatile bool configurationBlocked;

    internal string? PausedBy => configurationBlocked
        ? "Microsoft 365 configuration failure; next automatic check after 15 minutes"
        : null;

    private static void Report(Action emit)
    {
        try { emit(); }
        catch { }
    }

    private sealed class ReportingScope : IDisposable
    {
        private readonly IDisposable? scope;

        internal ReportingScope(ILogger logger, Dictionary<string, object> state)
        {
            try { scope = logger.BeginScope(state); }
            catch { }
        }

        public void Dispose()
        {
            try { scope?.Dispose(); }
            catch { }
        }
    }
}
