namespace EvmeTec.Operations;
internal static class StartupEvidence
{
    internal const int FailureEventId = 2114;
    internal const string FailureSummary =
        "EvmeTec service startup or runtime failed. New SMTP submissions may be unavailable; " +
        "previously accepted mail remains in the durable queue. Inspect Windows SCM, passive doctor and protected local evidence before repair. " +
        "No exception content is recorded.";
    /// <summary>
    /// Reads at most <paramref name="max"/> of this service's Application event log entries from
    /// <paramref name="since"/> on, newest first. The log is read only on Windows; elsewhere, or
    /// when the log cannot be read, the observation carries no events and says why.
    /// </summary>
    internal static StartupObservation Read(DateTimeOffset since, int max)
    {
        if (!OperatingSystem.IsWindows())
            return new([], "Windows event log startup evidence is unavailable on this platform.");
        var events = new List<StartupEvent>();
        try
        {
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application", System.Diagnostics.Eventing.Reader.PathType.LogName, Query(since)) { ReverseDirection = true };
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            while (events.Count < max && reader.ReadEvent() is { } record)
            {
                using (record)
                {
                    // The service's own event-log provider also writes here, so the description is
                    // sanitized like any other diagnostic detail; a failure event whose message
                    // resources cannot be resolved falls back to the fixed summary.
                    string? description = null;
                    try { description = record.FormatDescription(); }
                    catch (System.Diagnostics.Eventing.Reader.EventLogException) { }
                    if (string.IsNullOrWhiteSpace(description) && record.Properties.Count > 0) description = record.Properties[0].Value as string;
                    events.Add(new StartupEvent(
                        record.TimeCreated is { } created ? new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero) : null,
                        record.Id,
                        record.Level,
                        SensitiveText.DiagnosticDetail(description, record.Id == FailureEventId ? FailureSummary : "No event description is available.")));
                }
            }
        }
        catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new(events, "Windows event log startup evidence is unavailable: " + SensitiveText.DiagnosticDetail(ex.Message, ex.GetType().Name));
        }
        return new(events, null);
    }

    internal static void RecordServiceFailure(string stage, Exception error)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Event Log writes are attempted only on Windows and any failure is swallowed, so
        // recording a startup failure can never itself stop the service from reporting its SCM
        // result.
        try { System.Diagnostics.EventLog.WriteEntry("evmetec", DescribeFailure(stage, error), System.Diagnostics.EventLogEntryType.Error, FailureEventId); }
        catch { /* The SCM result remains the fallback if Event Log authority is unavailable. */ }
    }
    /// <summary>
    /// Only the exception type chooses the wording; the stage is mapped to three fixed phrases and
    /// the message text is never included, so paths, addresses or secrets in exception messages
    /// never reach the log.
    /// </summary>
    internal static string DescribeFailure(string stage, Exception error) =>
        $"EvmeTec {(stage == "admin-credential" ? "administrative credential access" : stage == "configuration" ? "protected configuration loading" : "service startup or runtime")} failed: " +
        $"{(error is UnauthorizedAccessException or System.Security.SecurityException ? "access denied; verify the NT SERVICE\\evmetec permissions on the protected file and its parent directory" : error is FileNotFoundException or DirectoryNotFoundException ? "required file missing; verify installation and protected data restoration" : error is System.Text.Json.JsonException or InvalidDataException ? "invalid protected data; preserve files and inspect configuration or credential format" : error is IOException ? "storage I/O failure; inspect data-volume access and free space" : "operation failed; inspect Windows SCM and protected local evidence")}. " +
        "New SMTP submissions may be unavailable; previously accepted mail remains in the durable queue. No exception content is recorded.";

    /// <summary>
    /// Builds an XPath event filter for this service's provider from the given instant onward, in
    /// UTC with millisecond precision and the invariant culture so the timestamp format does not
    /// depend on the machine locale.
    /// </summary>
    internal static string Query(DateTimeOffset since)
    {
        string started = since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        return "*[System[Provider[@Name='evmetec'] and TimeCreated[@SystemTime >= '" + started + "']]]";
    }
}
