namespace EvmeTec.Operations;
internal static class StartupEvidence
{
    internal const int FailureEventId = 2114;
    internal const string FailureSummary =
        "EvmeTec service startup or runtime failed. New SMTP submissions may be unavailable; " +
        "previously accepted mail remains in the durable queue. Inspect Windows SCM, passive doctor and protected local evidence before repair. " +
        "No exception content is recorded.";
    // Owned by the command line issue.
    internal static StartupObservation Read(DateTimeOffset since, int max) => throw new NotImplementedException();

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
