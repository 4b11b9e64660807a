/*
 * Reports the state of the configured Microsoft 365 certificate as an anonymous object. Read looks
 * the thumbprint up in the LocalMachine personal store and passes the result to Describe, which
 * classifies it against a given time. Read disposes the certificate once Describe has built its
 * result.
 */
namespace EvmeTec.Operations;

using System.Security.Cryptography.X509Certificates;
using EvmeTec.Identity;

internal static class AdminCertificateStatus
{
    internal static object Read(Microsoft365Configuration configuration)
    {
        X509Certificate2? certificate = null;
        if (!string.IsNullOrWhiteSpace(configuration.CertificateThumbprint))
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false so expired or untrusted certificates are still found and can be
            // reported as expired rather than missing.
            certificate = store.Certificates
                .Find(X509FindType.FindByThumbprint,
                    configuration.CertificateThumbprint.Replace(" ", "", StringComparison.Ordinal),
                    validOnly: false)
                .OfType<X509Certificate2>()
                .FirstOrDefault();
        }
        using (certificate)
        {
            return Describe(configuration, certificate, DateTimeOffset.UtcNow);
        }
    }

    internal static object Describe(Microsoft365Configuration configuration,
        X509Certificate2? certificate, DateTimeOffset now)
    {
        var usability = CertificateManager.ProbeIdentityPrivateKey(certificate, now);
        var active = (certificate is not null &&
            usability.Usable &&
            certificate.NotAfter > now);
        // Checks run in the order missing, expired, then usable; a certificate whose NotAfter
        // equals now counts as expired, and active is true only when status is usable.
        var status = certificate is null ? "missing" :
            certificate.NotAfter <= now ? "expired" :
            usability.Usable ? "usable" : "unusable";
        return new
        {
            present = certificate is not null,
            active,
            status,
            thumbprint = configuration.CertificateThumbprint,
            notAfter = certificate?.NotAfter,
            hasPrivateKey = certificate?.HasPrivateKey,
            pendingRetirementThumbprint = configuration.PendingRetirementThumbprint,
            pendingRetirementAfter = configuration.PendingRetirementAfter
        };
    }
}
