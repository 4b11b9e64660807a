/*
 * Builds a support zip under root from the configuration, the queue store, the machine certificate
 * store, optional doctor results and retained logs, and returns the zip's path. CreateAsync writes
 * entries in a fixed order: redacted configuration, schema version and queue health, version,
 * certificate metadata, doctor text, environment, then the last 24 hours of logs. Secrets are
 * loaded first from admin-token and license.dat, so SanitizeText can replace them literally before
 * masking credential material and email addresses. Log lines also go through SanitizeNode, which
 * blanks JSON properties whose names suggest secrets or message content.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EvmeTec.Identity;
using EvmeTec.Storage;

namespace EvmeTec.Operations;
public static class SupportBundle
{
    /// <summary>
    /// ExpiryState is "missing" when no certificate was found; otherwise it comes from
    /// CertificateManager.ExpiryState against the bundle's timestamp.
    /// </summary>
    private sealed record CertificateMetadata(bool Found, string? Thumbprint, DateTimeOffset? NotBefore, DateTimeOffset? NotAfter, bool HasPrivateKey, string ExpiryState);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Matched as a case-insensitive substring of property names, and ".?" allows one separator, so
    /// "private_key", "privateKey" and "license-key" all match.
    /// </summary>
    private static readonly Regex SensitivePropertyName = new("(?:password|passphrase|secret|token|private.?key|authorization|credential|license.?key)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Substring match, so names such as "subjectLine" or "mimeType" are redacted too.
    /// </summary>
    private static readonly Regex MessageContentPropertyName = new("(?:subject|body|attachment|mime|payload)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex EmailAddress = new(@"(?<![\w.+-])[\w.!#$%&'*+/=?^`{|}~-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+", RegexOptions.CultureInvariant | RegexOptions.Compiled);

    public static async Task<string> CreateAsync(string root, AppConfiguration configuration, QueueStore store, IReadOnlyList<DoctorCheck>? doctorChecks = null, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        // The millisecond timestamp plus a GUID gives a unique name, and CreateNew throws rather
        // than overwrite an existing file.
        var output = Path.Combine(root, $"evmetec-support-{now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.zip");
        var secrets = LoadSecrets(root);
        await using var bundleFile = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(bundleFile, ZipArchiveMode.Create);
        // Identifiers and mailboxes appear only as presence flags; this entry is not passed
        // through SanitizeText.
        var redactedConfiguration = new
        {
            Schema = configuration.SchemaVersion,
            configuration.Smtp.ListenAddress, configuration.Smtp.Port, configuration.Smtp.MaxMessageBytes,
            Microsoft365 = new
            {
                TenantConfigured = !string.IsNullOrWhiteSpace(configuration.Microsoft365.TenantId),
                ClientConfigured = !string.IsNullOrWhiteSpace(configuration.Microsoft365.ClientId),
                RelayConfigured = !string.IsNullOrWhiteSpace(configuration.Microsoft365.RelayMailbox),
                OutOfScopeConfigured = !string.IsNullOrWhiteSpace(configuration.Microsoft365.OutOfScopeMailbox),
                CertificatePinned = !string.IsNullOrWhiteSpace(configuration.Microsoft365.CertificateThumbprint),
                configuration.Microsoft365.AuthorizationState,
                configuration.Microsoft365.LargeMessages,
                configuration.Microsoft365.SharedMailbox
            },
            configuration.Queue
        };
        await AddTextAsync(zip, "config-redacted.json", JsonSerializer.Serialize(redactedConfiguration, JsonOptions), cancellationToken);
        string queueEvidence;
        string schemaEvidence;
        try
        {
            // Integrity is validated before anything is read; any failure in this block replaces
            // both schema and queue evidence with an "unavailable" record.
            await store.ValidateSemanticIntegrityAsync(cancellationToken);
            var schemaVersion = await store.GetSchemaVersionAsync(cancellationToken);
            var queue = await store.GetQueueHealthAsync(cancellationToken);
            var spoolCapacity = await store.GetSpoolCapacityTotalsAsync(cancellationToken);
            var deadMessages = await store.CountByStateAsync("dead", cancellationToken);
            schemaEvidence = (schemaVersion ?? "unknown") + Environment.NewLine;
            queueEvidence = SanitizeText(JsonSerializer.Serialize(new
            {
                Available = true,
                queue.Messages,
                queue.Bytes,
                SpoolEntries = spoolCapacity.Messages,
                SpoolBytes = spoolCapacity.Bytes,
                queue.OldestCreatedAt,
                queue.RepresentativeMessageFailure,
                queue.LastMicrosoftAcceptedAt,
                DeadMessages = deadMessages
            }, JsonOptions), secrets);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The catch filter rethrows an OperationCanceledException only when this call's token
            // was cancelled; cancellation from another source is recorded as evidence.
            schemaEvidence = "unavailable" + Environment.NewLine;
            var detail = SensitiveText.DiagnosticDetail(ex.Message, ex.GetType().Name, 512);
            queueEvidence = SanitizeText(JsonSerializer.Serialize(new { Available = false, ErrorType = ex.GetType().Name, Error = detail }, JsonOptions), secrets);
        }
        await AddTextAsync(zip, "schema-version.txt", schemaEvidence, cancellationToken);
        await AddTextAsync(zip, "queue.json", queueEvidence, cancellationToken);
        // Prefers the entry assembly's informational version and falls back to the executing
        // assembly's numeric version.
        var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        // Splitting on '+' drops build metadata: "1.2.3+abc123" is written as "evmetec 1.2.3".
        await AddTextAsync(zip, "version.txt", "evmetec " + version.Split('+', 2)[0] + Environment.NewLine, cancellationToken);
        // The certificate is disposed when CreateAsync returns; only its metadata is serialized.
        using var certificate = FindCertificate(configuration.Microsoft365.CertificateThumbprint);
        var certificateMetadata = certificate is null
            ? new CertificateMetadata(false, null, null, null, false, "missing")
            : new CertificateMetadata(true, certificate.Thumbprint, certificate.NotBefore, certificate.NotAfter, certificate.HasPrivateKey, CertificateManager.ExpiryState(certificate.NotAfter, now));
        await AddTextAsync(zip, "certificate.json", SanitizeText(JsonSerializer.Serialize(certificateMetadata, JsonOptions), secrets), cancellationToken);
        // A null list means passive collection; otherwise each check becomes "[Status] Name:
        // Evidence", with any corrective action on an indented following line.
        var doctorEvidence = doctorChecks is null
            ? "Live doctor probes were not run during passive support collection. Run evmetec doctor --live separately when sending Microsoft 365 authorization diagnostics is appropriate."
            : string.Join(Environment.NewLine, doctorChecks.Select(check => $"[{check.Status}] {check.Name}: {check.Evidence}{(check.CorrectiveAction is null ? "" : Environment.NewLine + "       Action: " + check.CorrectiveAction)}")) + Environment.NewLine;
        await AddTextAsync(zip, "doctor.txt", SanitizeText(doctorEvidence, secrets), cancellationToken);
        await AddTextAsync(zip, "environment.json", JsonSerializer.Serialize(new
        {
            OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            OperatingSystemArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(),
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            Environment.Is64BitOperatingSystem,
            Environment.Is64BitProcess
        }, JsonOptions), cancellationToken);

        var logPath = Path.Combine(root, "logs", "evmetec.jsonl");
        // A logs directory that is a reparse point, or whose attributes cannot be read, is skipped
        // entirely; individual reparse-point files are skipped as well.
        if (!IsRedirectedDirectory(Path.GetDirectoryName(logPath)))
        {
            var files = RetainedLogFiles.Read(logPath, false).Where(IsSafeRegularFile).ToArray();
            // The cutoff is 24 hours before the same UTC instant used in the bundle name.
            if (files.Length != 0) await AddRecentLogsAsync(zip, files, now.AddHours(-24), secrets, cancellationToken);
        }
        return output;
    }

    /// <summary>
    /// Spaces are stripped from the configured thumbprint, and validOnly is false, so expired or
    /// untrusted certificates are still found. A blank thumbprint, no match or an unreadable store
    /// yields null; the caller owns any returned certificate.
    /// </summary>
    private static X509Certificate2? FindCertificate(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint)) return null;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false).OfType<X509Certificate2>().FirstOrDefault();
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return null; // Absent or unreadable certificate evidence remains diagnosable without leaking stack traces.
        }
    }

    private static IReadOnlyList<string> LoadSecrets(string root)
    {
        var secrets = new List<string>();
        var tokenPath = Path.Combine(root, "admin-token");
        // The admin token is read whenever the file exists, without the reparse-point check
        // applied to the license file.
        if (File.Exists(tokenPath)) secrets.Add(AdminCredential.Read(tokenPath));
        var licensePath = Path.Combine(root, "license.dat");
        if (IsSafeRegularFile(licensePath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(licensePath));
                // Only a non-blank string LicenseKey is added; a missing property adds nothing.
                if (document.RootElement.TryGetProperty("LicenseKey", out var value) && !string.IsNullOrWhiteSpace(value.GetString())) secrets.Add(value.GetString()!);
            }
            catch (JsonException) { /* Malformed protected metadata is omitted from the publishable bundle. */ }
        }
        return secrets;
    }

    private static bool IsRecent(string line, DateTimeOffset cutoff)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            // A line is kept when it is not an object, has no string timestamp, or its timestamp
            // cannot be parsed; only a dated line before the cutoff or invalid JSON is dropped.
            // With a cutoff of 10:00, a line stamped 09:59 is dropped and one stamped 10:00 is
            // kept.
            return document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("timestamp", out var value) || value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var timestamp) || timestamp >= cutoff;
        }
        catch (JsonException) { return false; }
    }

    private static string SanitizeLogLine(string value, IReadOnlyList<string> secrets)
    {
        // Lines reach here only after IsRecent parsed them; a line that is literally null parses
        // to null and is written as an empty string.
        var node = JsonNode.Parse(value);
        SanitizeNode(node);
        return SanitizeText(node?.ToJsonString() ?? "", secrets);
    }

    private static void SanitizeNode(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The properties are copied first because assigning obj[key] while enumerating the
                // object would modify the collection being iterated.
                foreach (var property in obj.ToArray())
                {
                    // The whole value is replaced, nested content included: {"mime":{"x":1}}
                    // becomes {"mime":"[REDACTED]"}.
                    if (SensitivePropertyName.IsMatch(property.Key) || MessageContentPropertyName.IsMatch(property.Key)) obj[property.Key] = "[REDACTED]";
                    else SanitizeNode(property.Value);
                }
                break;
            case JsonArray array:
                foreach (var item in array) SanitizeNode(item);
                break;
        }
    }

    private static string SanitizeText(string value, IReadOnlyList<string> secrets)
    {
        // Literal secrets are replaced ordinally before pattern-based masking runs, so pattern
        // rewrites cannot break a secret apart before it is matched.
        foreach (var secret in secrets) value = value.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
        return EmailAddress.Replace(SensitiveText.CredentialMaterial(value), "[REDACTED_EMAIL]");
    }

    private static async Task AddTextAsync(ZipArchive archive, string name, string content, CancellationToken cancellationToken)
    {
        // Each call creates a new entry; StreamWriter's default encoding is UTF-8 without a byte
        // order mark.
        await using var stream = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(content.AsMemory(), cancellationToken);
    }

    private static async Task AddRecentLogsAsync(ZipArchive archive, IEnumerable<string> paths, DateTimeOffset cutoff, IReadOnlyList<string> secrets, CancellationToken cancellationToken)
    {
        // All retained files are concatenated into one entry, in the order RetainedLogFiles.Read
        // returned them.
        await using var stream = archive.CreateEntry("logs-last-24h.jsonl", CompressionLevel.Fastest).Open();
        await using var writer = new StreamWriter(stream);
        foreach (var path in paths)
            foreach (var line in RetainedLogFiles.ReadLines(path))
            {
                // Cancellation is checked per line, so a large log stops promptly and the
                // exception leaves the bundle unfinished.
                cancellationToken.ThrowIfCancellationRequested();
                if (IsRecent(line, cutoff)) await writer.WriteLineAsync(SanitizeLogLine(line, secrets).AsMemory(), cancellationToken);
            }
    }

    private static bool IsSafeRegularFile(string path)
    {
        if (!File.Exists(path)) return false;
        // A file that is missing, a reparse point, or whose attributes cannot be read counts as
        // unsafe.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool IsRedirectedDirectory(string? path)
    {
        // Unreadable attributes are treated as redirected, so the caller skips the logs rather
        // than following an unknown target.
        try { return (File.GetAttributes(path!) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }
}
