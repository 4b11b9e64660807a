/*
 * Rotates the configured Microsoft 365 client certificate to a new thumbprint and keeps the old
 * one recorded for a grace period. ActivateAsync normalizes the candidate and takes the
 * configuration mutation lock. It then reloads the persisted configuration and requires it to
 * match the running identity before calling the caller's usable and verify delegates. Only after
 * both pass does it write the new and retiring thumbprints to disk and then swap the runtime
 * identity.
 */
namespace EvmeTec.Operations;

using EvmeTec.Identity;

/// <summary>
/// Result handed back to the caller; previousThumbprint is the persisted value exactly as read,
/// before spaces are stripped.
/// </summary>
internal sealed record AdminCertificateActivated(
    bool activated,
    string thumbprint,
    string previousThumbprint,
    DateTimeOffset retainPreviousUntil);

internal static class AdminCertificateRotation
{
    internal static async Task<AdminCertificateActivated> ActivateAsync(
        AppConfiguration runtime,
        string configurationPath,
        string candidate,
        Func<string, bool> usable,
        Func<Microsoft365Configuration, string, CancellationToken, Task> verify,
        CancellationToken cancellationToken,
        TimeProvider? clock = null)
    {
        candidate = Normalize(candidate);
        cancellationToken.ThrowIfCancellationRequested();
        // The lock is held across the load, every check and the save, so the whole
        // read-modify-write runs under it.
        using var mutationLock =
            SetupConfiguration.AcquireConfigurationMutationLock(configurationPath);
        var next = AppConfiguration.Load(configurationPath);
        var identity = next.Microsoft365;
        var previous = identity.CertificateThumbprint;
        if (string.IsNullOrWhiteSpace(previous))
        {
            throw new InvalidOperationException(
                "No active Microsoft 365 certificate is configured to rotate.");
        }
        var live = runtime.Microsoft365;
        // Any field difference means the service runs on settings other than the file's; saving
        // next and assigning it to runtime would silently change them, so rotation is refused.
        if (!string.Equals(previous, live.CertificateThumbprint,
                StringComparison.OrdinalIgnoreCase) ||
            identity.TenantId != live.TenantId ||
            identity.ClientId != live.ClientId ||
            identity.RelayMailbox != live.RelayMailbox ||
            identity.OutOfScopeMailbox != live.OutOfScopeMailbox ||
            identity.AuthorizationState != live.AuthorizationState ||
            identity.LargeMessages != live.LargeMessages ||
            identity.SharedMailbox != live.SharedMailbox ||
            identity.PendingRetirementThumbprint !=
                live.PendingRetirementThumbprint ||
            identity.PendingRetirementAfter != live.PendingRetirementAfter)
        {
            throw new InvalidOperationException(
                "Runtime identity differs from persisted configuration. Restart the service before rotation.");
        }
        // Only one retiring certificate can be tracked, so a second rotation must wait until the
        // pending one is cleared.
        if (!string.IsNullOrWhiteSpace(identity.PendingRetirementThumbprint))
        {
            throw new InvalidOperationException(
                "A previous certificate is still pending retirement.");
        }
        if (string.Equals(
            previous.Replace(" ", "", StringComparison.Ordinal),
            candidate,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The candidate certificate is already active.");
        }
        if (!usable(candidate))
        {
            throw new InvalidOperationException(
                "The candidate must identify a usable client-auth certificate in LocalMachine\\My under the service identity.");
        }
        // verify can throw to abort; nothing has been written yet, so a failure leaves both disk
        // and runtime unchanged.
        await verify(identity, candidate, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Example: rotating at 10:00 UTC on day 1 retains the old thumbprint until 10:00 UTC on
        // day 8.
        var retainUntil = (clock ?? TimeProvider.System).GetUtcNow().AddDays(7);
        identity.CertificateThumbprint = candidate;
        identity.PendingRetirementThumbprint =
            previous.Replace(" ", "", StringComparison.Ordinal);
        identity.PendingRetirementAfter = retainUntil;
        next.Save(configurationPath);
        // Runtime is switched only after Save returns, so a failed write leaves the running
        // identity on the old certificate.
        runtime.Microsoft365 = identity;
        return new(true, candidate, previous, retainUntil);
    }

    internal static string Normalize(string candidate)
    {
        candidate = candidate.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        // Spaces are removed and letters uppercased first, so a spaced lowercase thumbprint passes
        // if exactly 40 hex digits remain; 39 digits or a letter such as G throws.
        if (candidate.Length != 40 || candidate.Any(value => !char.IsAsciiHexDigit(value)))
        {
            throw new ArgumentException("A 40-hex certificate thumbprint is required.");
        }
        return candidate;
    }
}
