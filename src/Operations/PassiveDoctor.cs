using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvmeTec.Identity;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

/// <summary>
/// The doctor without --live: local evidence only. It sends no network request and no mail, opens
/// the queue read-only, and never creates anything in the data root.
/// </summary>
internal static class PassiveDoctor
{
    private const string ConfigurationUnavailable = "Not checked because the configuration did not load.";

    /// <summary>
    /// Each check stands alone: a failing one does not stop the others, and the checks that need
    /// the configuration report UNAVAILABLE when it did not load.
    /// </summary>
    internal static IReadOnlyList<DoctorCheck> Read(string dataRoot, string serviceState)
    {
        // The service check comes first and does not depend on the configuration.
        var checks = new List<DoctorCheck> { Service(serviceState) };
        AppConfiguration? configuration = null;
        try
        {
            // A missing config.json gives the defaults, as it does for the service.
            configuration = AppConfiguration.Load(Path.Combine(dataRoot, "config.json"));
            // The storage root is forced to the inspected data root, whatever config.json says, so
            // every later check looks at the same place.
            configuration.StorageRoot = dataRoot;
            // A limits failure throws one of the caught types and is reported as a configuration
            // FAIL.
            SetupConfiguration.ValidateLimits(configuration);
            checks.Add(new DoctorCheck("configuration", "PASS", File.Exists(Path.Combine(dataRoot, "config.json"))
                ? "config.json loads and its limits are valid"
                : "config.json is absent; the default limits apply"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            checks.Add(new DoctorCheck("configuration", "FAIL", Detail(ex),
                "Correct config.json with evmetec setup, or restore it from backup; preserve queue and spool files."));
            // A configuration that loaded but failed validation is dropped, so the checks that
            // depend on it report UNAVAILABLE rather than run on invalid values.
            configuration = null;
        }
        if (configuration is null)
        {
            checks.Add(new DoctorCheck("Microsoft 365 authorization", "UNAVAILABLE", ConfigurationUnavailable));
            checks.Add(new DoctorCheck("identity certificate", "UNAVAILABLE", ConfigurationUnavailable));
        }
        else
        {
            checks.Add(Authorization(configuration.Microsoft365));
            checks.Add(IdentityCertificate(configuration.Microsoft365));
        }
        // Licence, disk and queue checks need only the data root, so they run even when the
        // configuration failed.
        checks.Add(License(dataRoot));
        checks.Add(Disk(dataRoot));
        checks.Add(Queue(dataRoot));
        if (configuration is null)
            checks.Add(new DoctorCheck("Windows host posture", "UNAVAILABLE", ConfigurationUnavailable));
        else
            checks.AddRange(WindowsHostDiagnostics.Probe(configuration));
        // The admin credential's permissions are checked in every case.
        checks.Add(WindowsHostDiagnostics.ProbeAdminCredentialPermissions(dataRoot));
        return checks;
    }

    private static DoctorCheck Service(string serviceState) => serviceState switch
    {
        "Running" => new("service", "PASS", "evmetec service is Running"),
        "Stopped" => new("service", "FAIL", "evmetec service is Stopped; new SMTP submissions are refused and queued mail waits",
            "Start-Service evmetec, then evmetec status."),
        "Not installed" => new("service", "FAIL", "evmetec service is not installed", "Run the signed installer."),
        _ when serviceState.StartsWith("Unavailable", StringComparison.Ordinal) =>
            new("service", "UNAVAILABLE", "Service state: " + serviceState,
                serviceState.Contains("permission", StringComparison.Ordinal) ? "Open PowerShell as Administrator and rerun evmetec doctor." : null),
        _ => new("service", "WARN", "evmetec service is " + serviceState, "Rerun evmetec status once the service settles.")
    };

    private static DoctorCheck Authorization(Microsoft365Configuration configuration)
    {
        if (SetupConfiguration.IsDeliveryReady(configuration))
            return new("Microsoft 365 authorization", "PASS", "authorization state is ready and the relay identity is configured");
        // Pending is the expected state while Exchange propagates a fresh assignment.
        return configuration.AuthorizationState == "authorization_pending"
            ? new("Microsoft 365 authorization", "WARN", "authorization state is authorization_pending; submission waits for Exchange propagation",
                "Run evmetec doctor --live later to confirm the relay mailbox is allowed.")
            : new("Microsoft 365 authorization", "FAIL", configuration.AuthorizationState == "ready"
                    ? "authorization state is ready but the Microsoft 365 configuration is incomplete"
                    : "authorization state is " + configuration.AuthorizationState + "; queued mail is not submitted",
                "Run evmetec setup microsoft365.");
    }

    private static DoctorCheck IdentityCertificate(Microsoft365Configuration configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration.CertificateThumbprint))
            return new("identity certificate", "FAIL", "no identity certificate is configured", "Run evmetec setup microsoft365.");
        X509Certificate2? certificate;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            certificate = store.Certificates
                .Find(X509FindType.FindByThumbprint, configuration.CertificateThumbprint.Replace(" ", "", StringComparison.Ordinal), false)
                .OfType<X509Certificate2>()
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            return new("identity certificate", "UNAVAILABLE", "LocalMachine\\My could not be read: " + Detail(ex),
                "Open PowerShell as Administrator and rerun evmetec doctor.");
        }
        // The certificate taken from the store is disposed when the check ends.
        using (certificate)
        {
            var probe = CertificateManager.ProbeIdentityPrivateKey(certificate);
            if (!probe.Usable)
                return new("identity certificate", "FAIL", probe.Evidence, "Run evmetec certificate rotate, or evmetec setup microsoft365.");
            string expiry = CertificateManager.ExpiryState(certificate!.NotAfter.ToUniversalTime(), DateTimeOffset.UtcNow);
            // The last thirty days before expiry warn, so rotation happens before mail stops.
            return new("identity certificate", expiry is "healthy" or "notice" ? "PASS" : "WARN",
                $"usable client-auth certificate expires {certificate.NotAfter.ToUniversalTime():O} ({expiry})",
                expiry is "healthy" or "notice" ? null : "Run evmetec certificate rotate.");
        }
    }

    private static DoctorCheck License(string dataRoot)
    {
        LicenseState state;
        try
        {
            // Load reads license.dat only; the client is never used, so nothing leaves the machine.
            using HttpClient unused = new();
            // A fresh configuration carrying only the storage root is used, so the licence check
            // works even when config.json failed.
            state = new LicenseService(unused, new AppConfiguration { StorageRoot = dataRoot }).Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
        {
            return new("licence", "FAIL", "license.dat could not be read: " + Detail(ex), "Run evmetec license activate.");
        }
        if (LicensePolicy.AllowsSubmission(state, DateTimeOffset.UtcNow))
            return new("licence", "PASS", $"licence is valid (last validation {state.LastValidatedAt:O}, expires {state.ExpiresAt?.ToString("O") ?? "never"})");
        return new("licence", "FAIL", state.Status == "not_activated"
                ? "licence is not activated; new mail is refused"
                : $"licence status is {state.Status}; new mail is refused",
            "Run evmetec license activate, or evmetec license status once the service runs.");
    }

    private static DoctorCheck Disk(string dataRoot)
    {
        try
        {
            // The same volume SMTP intake measures.
            long available = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dataRoot))!).AvailableFreeSpace;
            return DiskPressure.Classify(available) switch
            {
                DiskPressureState.Stop => new("disk pressure", "FAIL", $"{available} bytes free; SMTP intake answers 4.3.1 until space is freed",
                    "Free space on the data volume; do not delete queue or spool files."),
                DiskPressureState.Warning => new("disk pressure", "WARN", $"{available} bytes free, below the 2 GiB warning level",
                    "Free space on the data volume."),
                _ => new("disk pressure", "PASS", $"{available} bytes free")
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new("disk pressure", "UNAVAILABLE", Detail(ex));
        }
    }

    private static DoctorCheck Queue(string dataRoot)
    {
        var databasePath = Path.Combine(dataRoot, "state.db");
        // The service creates the database on its first start; before that there is no queue.
        if (!File.Exists(databasePath))
            return new("queue", "PASS", "no queue database yet; the service creates it on first start");
        try
        {
            var store = new QueueStore(databasePath, readOnly: true);
            // Read is synchronous, so the store calls are waited on here.
            var health = store.GetQueueHealthAsync().GetAwaiter().GetResult();
            var dead = store.CountByStateAsync("dead").GetAwaiter().GetResult();
            var evidence = $"{health.Messages} messages ({health.Bytes} bytes) waiting; oldest {health.OldestCreatedAt?.ToString("O") ?? "none"}; {dead} dead";
            // Dead messages are never retried on their own, so, as for status, they need the
            // operator.
            return dead > 0
                ? new("queue", "FAIL", evidence + $"; {dead} message(s) need attention",
                    "evmetec queue list --state dead, then evmetec queue show MESSAGE_ID.")
                : new("queue", "PASS", evidence);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            return new("queue", "FAIL", "queue database could not be read: " + Detail(ex),
                "Preserve state.db and the spool folder; inspect evmetec logs --since 30m before repair.");
        }
    }

    /// <summary>
    /// Exception text passes through SensitiveText.DiagnosticDetail before it enters the report.
    /// </summary>
    private static string Detail(Exception ex) => SensitiveText.DiagnosticDetail(ex.Message, ex.GetType().Name, 512);
}
