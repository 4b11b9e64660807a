using System.Net;
using System.Security.Cryptography.X509Certificates;
using EvmeTec.Graph;
using EvmeTec.Identity;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

/// <summary>
/// The checks behind `evmetec doctor --live`. Each check stands on its own: a probe that throws
/// becomes a FAIL carrying its sanitized detail, so one broken dependency never hides the others
/// and never ends the report early.
/// </summary>
internal sealed class Doctor(AppConfiguration configuration, QueueStore queueStore, LicenseService licenseService, GraphTransport graphTransport)
{
    private const string None = "none";
    private const string Held = "held in the queue; Microsoft 365 submission cannot succeed";
    private const string Retried = "held in the queue and retried automatically";
    private const string IntakeContinues = "continues while spool capacity remains";
    private const string IntakeRefused = "refused";
    private const string CheckNetwork = "Check outbound HTTPS to graph.microsoft.com and any proxy or firewall on this host.";
    private const string ActivateLicense = "Run evmetec license status, then evmetec license activate if the licence was replaced.";
    private const string RepairIdentity = "Confirm the tenant and that the active certificate is uploaded to the evmetec Entra application, then rerun evmetec setup microsoft365.";

    internal async Task<IReadOnlyList<DoctorCheck>> RunAsync(CancellationToken cancellationToken)
    {
        var identity = configuration.Microsoft365;
        return
        [
            await CheckAsync("certificate", "Run evmetec certificate rotate and activate the new certificate, or rerun evmetec setup and evmetec setup microsoft365.",
                Held, IntakeContinues, () => Task.FromResult(Certificate(identity, DateTimeOffset.UtcNow)), cancellationToken),
            await CheckAsync("graph-identity", RepairIdentity, Held, IntakeContinues, async () =>
            {
                await graphTransport.VerifyIdentityAsync(identity.TenantId!, identity.ClientId!,
                    identity.CertificateThumbprint!, cancellationToken);
                return Pass("graph-identity", $"Entra issued a Microsoft Graph token to application {identity.ClientId} with the configured certificate.");
            }, cancellationToken),
            await CheckAsync("graph-reachability", CheckNetwork,
                Retried, IntakeContinues, async () =>
            {
                var status = await graphTransport.ProbeReachabilityAsync(identity.TenantId!, identity.ClientId!,
                    identity.CertificateThumbprint!, cancellationToken);
                return (int)status is >= 200 and < 300
                    ? Pass("graph-reachability", $"Microsoft Graph answered HTTP {(int)status}.")
                    : Fail("graph-reachability", $"Microsoft Graph answered HTTP {(int)status}.",
                        CheckNetwork, Retried, IntakeContinues);
            }, cancellationToken),
            await CheckAsync("relay-mailbox-allowed", RepairIdentity, Held, IntakeContinues,
                async () => RelayMailbox(identity, await ProbeAsync(identity, identity.RelayMailbox, cancellationToken)),
                cancellationToken),
            await CheckAsync("out-of-scope-mailbox-denied", RepairIdentity, Held, IntakeContinues,
                async () => OutOfScopeMailbox(await ProbeAsync(identity, identity.OutOfScopeMailbox, cancellationToken)),
                cancellationToken),
            await CheckAsync("license", ActivateLicense,
                "still submitted to Microsoft 365", IntakeRefused, () => LicenseAsync(cancellationToken), cancellationToken),
            await CheckAsync("queue", "Run evmetec status and evmetec logs --since 30m.",
                Retried, IntakeContinues, () => QueueAsync(cancellationToken), cancellationToken),
        ];
    }

    /// <summary>
    /// Cancellation of the doctor request itself propagates; every other failure, including an
    /// HTTP timeout, is reported as this check's FAIL with the impacts given for it.
    /// </summary>
    private static async Task<DoctorCheck> CheckAsync(string name, string action, string acceptedMail,
        string newIntake, Func<Task<DoctorCheck>> check, CancellationToken cancellationToken)
    {
        try
        {
            return await check();
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Fail(name, SensitiveText.DiagnosticDetail(error.Message, error.GetType().Name), action, acceptedMail, newIntake);
        }
    }

    private static DoctorCheck Pass(string name, string evidence) =>
        new(name, "PASS", evidence) { AcceptedMailImpact = None, NewIntakeImpact = None };

    private static DoctorCheck Fail(string name, string evidence, string action, string acceptedMail, string newIntake) =>
        new(name, "FAIL", evidence, action) { AcceptedMailImpact = acceptedMail, NewIntakeImpact = newIntake };

    private static DoctorCheck Warn(string name, string evidence, string action, string acceptedMail, string newIntake) =>
        new(name, "WARN", evidence, action) { AcceptedMailImpact = acceptedMail, NewIntakeImpact = newIntake };

    private static DoctorCheck Certificate(Microsoft365Configuration identity, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(identity.CertificateThumbprint))
        {
            return Fail("certificate", "No Microsoft identity certificate is configured.", "Run evmetec setup, then evmetec setup microsoft365.", Held, IntakeContinues);
        }
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        using var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, identity.CertificateThumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .FirstOrDefault();
        var probe = CertificateManager.ProbeIdentityPrivateKey(certificate, now);
        if (!probe.Usable)
        {
            return Fail("certificate", $"Certificate {identity.CertificateThumbprint}: {probe.Evidence}.",
                "Run evmetec certificate rotate and activate the new certificate, or rerun evmetec setup and evmetec setup microsoft365.", Held, IntakeContinues);
        }
        var expiry = CertificateManager.ExpiryState(certificate!.NotAfter.ToUniversalTime(), now);
        var evidence = $"Certificate {identity.CertificateThumbprint} is usable ({probe.Evidence}); expires {certificate.NotAfter.ToUniversalTime():O} ({expiry}).";
        if (expiry is "warning" or "urgent" or "critical")
        {
            return Warn("certificate", evidence,
                "Run evmetec certificate rotate, upload the public certificate to Entra, then evmetec certificate rotate --activate THUMBPRINT.",
                "none until the certificate expires", None);
        }
        // A retired certificate stays registered in Entra and LocalMachine\My until setup removes
        // it, which Program does only once its retention time has passed.
        if (identity.PendingRetirementAfter is { } retireAfter && retireAfter <= now &&
            !string.IsNullOrWhiteSpace(identity.PendingRetirementThumbprint))
        {
            return Warn("certificate", evidence + $" Previous certificate {identity.PendingRetirementThumbprint} is due for retirement since {retireAfter:O}.",
                "Rerun evmetec setup microsoft365 to retire it from Entra and LocalMachine\\My.", None, None);
        }
        return Pass("certificate", evidence);
    }

    /// <summary>
    /// Sends the labelled diagnostic message as the given mailbox to the relay mailbox, exactly as
    /// setup proves the scope.
    /// </summary>
    private async Task<HttpStatusCode> ProbeAsync(Microsoft365Configuration identity, string? mailbox, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(identity.RelayMailbox) || string.IsNullOrWhiteSpace(mailbox))
        {
            throw new InvalidOperationException("The relay and out-of-scope mailboxes are not configured. Run evmetec setup microsoft365.");
        }
        return await graphTransport.ProbeMailboxAuthorizationAsync(identity.TenantId!, identity.ClientId!,
            mailbox, identity.RelayMailbox, identity.CertificateThumbprint!, cancellationToken);
    }

    /// <summary>
    /// Each side is judged by setup's own gate with the other side held at its passing value, so
    /// the doctor and setup cannot disagree on what 202 and 403 mean.
    /// </summary>
    private static DoctorCheck RelayMailbox(Microsoft365Configuration identity, HttpStatusCode allowed)
    {
        var state = SetupConfiguration.ResolveGraphAuthorizationState(allowed, HttpStatusCode.Forbidden);
        if (state == "authorization_pending")
        {
            return Warn("relay-mailbox-allowed", "Graph refused sendMail for the relay mailbox (HTTP 403); Exchange authorization may still be propagating.",
                "Wait for Exchange propagation, then rerun evmetec setup microsoft365.", Held, IntakeContinues);
        }
        // The dispatcher submits only while the persisted state is ready, so a proven mailbox
        // still needs setup to record the proof.
        if (identity.AuthorizationState != "ready")
        {
            return Warn("relay-mailbox-allowed", $"Graph accepted sendMail for the relay mailbox (HTTP 202), but the recorded authorization state is {identity.AuthorizationState}.",
                "Rerun evmetec setup microsoft365 to record the proven authorization.", Held, IntakeContinues);
        }
        return Pass("relay-mailbox-allowed", "Graph accepted sendMail for the relay mailbox (HTTP 202).");
    }

    private static DoctorCheck OutOfScopeMailbox(HttpStatusCode outOfScope)
    {
        try
        {
            _ = SetupConfiguration.ResolveGraphAuthorizationState(HttpStatusCode.Accepted, outOfScope);
        }
        catch (InvalidOperationException gate)
        {
            // Submission still works here; the fault is that the application can also send as
            // mailboxes outside the relay scope.
            return Fail("out-of-scope-mailbox-denied", gate.Message,
                "Remove every Mail.Send grant of the evmetec application that is not scoped to the relay mailbox (a tenant-wide Microsoft Graph Mail.Send permission or an unscoped Exchange role assignment), then rerun evmetec setup microsoft365.",
                "submitted, but the application can also send as mailboxes outside the relay scope", IntakeContinues);
        }
        return Pass("out-of-scope-mailbox-denied", "Graph refused sendMail for the out-of-scope mailbox (HTTP 403).");
    }

    /// <summary>
    /// Asks the licence server about the cached activation, as the validation worker does. When no
    /// answer comes, intake still follows the cached licence, so the impact is read from it.
    /// </summary>
    private async Task<DoctorCheck> LicenseAsync(CancellationToken cancellationToken)
    {
        LicenseState state;
        try
        {
            state = await licenseService.ValidateAsync(cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Fail("license", "Licence validation failed: " + SensitiveText.DiagnosticDetail(error.Message, error.GetType().Name), ActivateLicense,
                "still submitted to Microsoft 365",
                licenseService.AllowsSubmission(DateTimeOffset.UtcNow) ? "continues on the cached licence" : IntakeRefused);
        }
        var evidence = $"Licence {state.Status}; last validated {state.LastValidatedAt?.ToString("O") ?? "never"}; expires {state.ExpiresAt?.ToString("O") ?? "not set"}.";
        return LicensePolicy.AllowsSubmission(state, DateTimeOffset.UtcNow)
            ? Pass("license", evidence)
            : Fail("license", evidence + " New submissions are not permitted.", ActivateLicense, "still submitted to Microsoft 365", IntakeRefused);
    }

    private async Task<DoctorCheck> QueueAsync(CancellationToken cancellationToken)
    {
        var health = await queueStore.GetQueueHealthAsync(cancellationToken);
        var capacity = await queueStore.GetSpoolCapacityTotalsAsync(cancellationToken);
        var dead = await queueStore.CountByStateAsync("dead", cancellationToken);
        var evidence = $"{health.Messages} messages ({health.Bytes} bytes) awaiting submission; oldest {health.OldestCreatedAt?.ToString("O") ?? "none"}; " +
            $"{dead} dead; spool {capacity.Messages}/{configuration.Queue.MaxMessages} messages, {capacity.Bytes}/{configuration.Queue.MaxBytes} bytes; " +
            $"last Microsoft acceptance {health.LastMicrosoftAcceptedAt?.ToString("O") ?? "not recorded"}.";
        // Capacity counts as reached at the configured maximum, as AdminStatus reports it.
        if (capacity.Messages >= configuration.Queue.MaxMessages || capacity.Bytes >= configuration.Queue.MaxBytes)
        {
            return Fail("queue", evidence, "Restore Microsoft 365 submission or remove dead messages with evmetec queue list --state dead.", Retried, IntakeRefused);
        }
        if (dead > 0 || health.RepresentativeMessageFailure is not null)
        {
            return Warn("queue", evidence, "Run evmetec queue list --state dead or --state retry, then evmetec queue show MESSAGE_ID.", Retried, IntakeContinues);
        }
        return Pass("queue", evidence);
    }
}

internal static class ProvisioningOutput
{
    /// <summary>
    /// The provisioning script's stderr can carry tokens, mailbox addresses and PowerShell's
    /// multi-line error records. Every control character becomes a space so the summary is one
    /// line, and the whole text is redacted before it is cut, so a cut cannot expose part of a
    /// secret.
    /// </summary>
    internal static string SafeErrorSummary(string errorOutput) =>
        "Provisioning error: " + SensitiveText.DiagnosticDetail(
            new string([.. (errorOutput ?? "").Select(character => char.IsControl(character) ? ' ' : character)]),
            "PowerShell wrote no error output.",
            400);
}
