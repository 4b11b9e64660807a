/*
 * Creates, installs, checks, exports and removes certificates in the Windows LocalMachine\My store
 * for two roles: a client-auth identity certificate and a TLS server (SMTP) certificate.
 * Self-signed certificates come from CreateLocalCertificate, are exported to a PFX and reloaded
 * with persisted machine keys, and then go through AddOwnedCertificate. That method adds them to
 * the store and locks down the ACL on the CNG key file, undoing the add if the ACL step fails. The
 * probe methods check the private key, the EKU, the validity window and a real signing operation,
 * and return a usable flag with a text reason. Store lookups strip spaces from thumbprints before
 * searching.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;

namespace EvmeTec.Identity;

public static class CertificateManager
{
    /// <summary>
    /// Tests thresholds from smallest to largest, so the first bound that matches wins, and each
    /// bound is inclusive. Example: with expiresAt 10 days after now, the 7-day test fails and the
    /// 14-day test passes, giving urgent. Exactly 7 days gives critical, and zero or negative time
    /// left gives expired.
    /// </summary>
    public static string ExpiryState(DateTimeOffset expiresAt, DateTimeOffset now) =>
        expiresAt <= now ? "expired" :
        expiresAt - now <= TimeSpan.FromDays(7) ? "critical" :
        expiresAt - now <= TimeSpan.FromDays(14) ? "urgent" :
        expiresAt - now <= TimeSpan.FromDays(30) ? "warning" :
        expiresAt - now <= TimeSpan.FromDays(60) ? "notice" :
        "healthy";

    /// <summary>
    /// Subject and issuer are both CN={subject}, so ownership checks can compare them. The subject
    /// is interpolated directly, so characters with meaning in a distinguished name change how it
    /// parses. The key usage extension is critical and limited to digital signature, while the EKU
    /// extension carries a single OID and is non-critical.
    /// </summary>
    public static X509Certificate2 CreateLocalCertificate(string subject = "evmetec", string enhancedKeyUsage = "1.3.6.1.5.5.7.3.2")
    {
        // This generated key is not persisted anywhere, which is why the private Install overload
        // exports and reloads the certificate before storing it.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={subject}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        {
            CertificateExtensions =
            {
                new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true),
                new X509EnhancedKeyUsageExtension(new OidCollection { new(enhancedKeyUsage) }, false)
            }
        };

        // NotBefore is set five minutes in the past so the probes, which reject a NotBefore later
        // than now, accept a fresh certificate when clocks differ slightly. Validity ends two
        // years after creation.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(2));
    }

    /// <summary>
    /// The in-memory certificate is disposed once its reloaded copy has been stored. Both copies
    /// share one thumbprint, so the value returned identifies the stored entry.
    /// </summary>
    public static string Install(string subject = "evmetec")
    {
        // Self-signed credentials are long-lived bearer material. A persisted RSA
        // key is therefore mandatory before the certificate enters LocalMachine\My.
        using var exportable = CreateLocalCertificate(subject, "1.3.6.1.5.5.7.3.2");
        return Install(exportable);
    }

    public static string InstallSmtp(string subject = "evmetec SMTP")
    {
        // Same flow with the server-authentication EKU, which ProbeSmtpCertificate requires
        // whenever an EKU extension is present.
        using var exportable = CreateLocalCertificate(subject, "1.3.6.1.5.5.7.3.1");
        return Install(exportable);
    }

    /// <summary>
    /// Returns true only if some matching certificate passes the full identity probe, including a
    /// live RSA signing call, not merely HasPrivateKey. Find runs with validOnly false, so chain
    /// trust is never checked here.
    /// </summary>
    public static bool IsInstalledWithPrivateKey(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return false;

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates
            .Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .Any(certificate => ProbeIdentityPrivateKey(certificate).Usable);
    }

    /// <summary>
    /// Returns true if any certificate matching the space-stripped thumbprint passes
    /// ProbeSmtpCertificate.
    /// </summary>
    public static bool IsUsableSmtpCertificate(string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return false;

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates
            .Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .Any(IsUsableSmtpCertificate);
    }

    /// <summary>
    /// The certificate must already be in LocalMachine\My. This method only probes it and rewrites
    /// its key-file ACL; it never adds or changes the store entry.
    /// </summary>
    public static string ConfigureSmtpCertificate(string thumbprint)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SMTP certificate configuration is available only on Windows.");
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new ArgumentException("An SMTP certificate thumbprint is required.", nameof(thumbprint));

        var normalized = thumbprint.Replace(" ", "", StringComparison.Ordinal);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // Only the first match is probed, and the not-found message shows the space-stripped
        // thumbprint.
        using var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, normalized, false)
            .OfType<X509Certificate2>()
            .FirstOrDefault() ?? throw new InvalidOperationException($"SMTP certificate {normalized} was not found in LocalMachine\\My.");
        var probe = ProbeSmtpCertificate(certificate);
        if (!probe.Usable)
            throw new InvalidOperationException($"SMTP certificate {normalized} is unusable: {probe.Evidence}.");
        // The ACL is rewritten only after the probe succeeds, so the signing probe runs under the
        // current process's own access to the key.
        RestrictPrivateKeyAcl(certificate, "NT SERVICE\\evmetec");
        // Returns the certificate's own thumbprint text, not the caller's input, so spacing and
        // case come from the store.
        return certificate.Thumbprint;
    }

    /// <summary>
    /// Matches are handled in order, and the first one that fails the ownership test throws.
    /// Matches handled before it stay removed, and no match at all means nothing happens.
    /// </summary>
    public static void RemoveIdentityCertificate(string thumbprint)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows identity certificate removal is available only on Windows.");
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new ArgumentException("A certificate thumbprint is required.", nameof(thumbprint));

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .ToArray();
        foreach (var certificate in matches)
        {
            if (!IsOwnedIdentityCertificate(certificate))
                throw new InvalidOperationException($"Certificate {thumbprint} is not an evmetec-owned client-auth identity certificate and will not be removed.");
            // The key is deleted before the store entry, and key-deletion errors are not
            // swallowed. If deletion throws, the certificate stays in the store.
            DeletePrivateKey(certificate, ignoreCryptographicFailure: false);
            store.Remove(certificate);
            certificate.Dispose();
        }
    }

    /// <summary>
    /// Loads the PFX twice: first with an ephemeral key only to probe it, then with a persisted
    /// machine key only if its thumbprint is not already stored. An existing entry goes through
    /// ConfigureSmtpCertificate and is reported with Created false.
    /// </summary>
    public static CertificateInstallation InstallSmtpPfx(string path, string password)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SMTP PFX installation is available only on Windows.");
        if (!File.Exists(path))
            throw new FileNotFoundException("SMTP certificate PFX was not found.", path);
        var data = File.ReadAllBytes(path);

        try
        {
            // EphemeralKeySet keeps the key in memory only, so probing a rejected PFX leaves no
            // key file behind.
            using var loaded = X509CertificateLoader.LoadPkcs12(data, password, X509KeyStorageFlags.EphemeralKeySet);
            var probe = ProbeSmtpCertificate(loaded);
            if (!probe.Usable)
                throw new InvalidOperationException($"The SMTP certificate is unusable: {probe.Evidence}.");

            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                // An existing stored copy is probed again inside ConfigureSmtpCertificate, which
                // can throw even though the file's copy passed.
                if (store.Certificates.Find(X509FindType.FindByThumbprint, loaded.Thumbprint, false).Count > 0)
                    return new CertificateInstallation(ConfigureSmtpCertificate(loaded.Thumbprint), Created: false);
            }

            // Persist the key into LocalMachine\My before adding a duplicate so
            // the imported object owns a local CNG key rather than merely
            // referencing an ephemeral in-memory key.
            using var durable = X509CertificateLoader.LoadPkcs12(
                data,
                password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            return new CertificateInstallation(AddOwnedCertificate(durable), Created: true);
        }
        finally
        {
            // The PFX bytes are zeroed on every exit path, including probe failures and
            // exceptions.
            CryptographicOperations.ZeroMemory(data);
        }
    }
    /// <summary>
    /// Applies no ownership test, removes the store entry before the key, and ignores key-deletion
    /// errors, so it also works for a certificate whose key is already gone.
    /// </summary>
    public static void RemoveOwnedCertificate(string thumbprint)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows certificate removal is available only on Windows.");

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        var matches = store.Certificates
            .Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .ToArray();

        foreach (var certificate in matches)
        {
            store.Remove(certificate);
            DeletePrivateKey(certificate, ignoreCryptographicFailure: true);
            certificate.Dispose();
        }
    }

    /// <summary>
    /// Writes only the public certificate (X509ContentType.Cert) and never the key. The file is
    /// named from the stored thumbprint, the directory is created if needed, and an existing file
    /// with that name is overwritten.
    /// </summary>
    public static string ExportPublicCertificate(string thumbprint, string outputDirectory)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows certificate export is available only on Windows.");

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        using var certificate = store.Certificates
            .Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>()
            .FirstOrDefault() ?? throw new InvalidOperationException($"Certificate {thumbprint} was not found in LocalMachine\\My.");

        Directory.CreateDirectory(outputDirectory);
        var outputPath = Path.Combine(outputDirectory, $"evmetec-identity-{certificate.Thumbprint}.cer");
        File.WriteAllBytes(outputPath, certificate.Export(X509ContentType.Cert));
        return outputPath;
    }

    public static bool IsUsableSmtpCertificate(X509Certificate2 certificate) =>
        ProbeSmtpCertificate(certificate).Usable;

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its reason. A certificate with no
    /// EKU extension is accepted, while one with EKU must list server authentication. The now
    /// parameter fixes the clock for the date checks, and a NotAfter equal to now counts as
    /// expired.
    /// </summary>
    public static SmtpCertificateProbe ProbeSmtpCertificate(X509Certificate2? certificate, DateTimeOffset? now = null)
    {
        if (certificate is null)
            return new(false, "configured SMTP certificate was not found");
        if (!certificate.HasPrivateKey)
            return new(false, "configured SMTP certificate has no private key");

        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is not null && !eku.EnhancedKeyUsages.OfType<Oid>().Any(usage => usage.Value == "1.3.6.1.5.5.7.3.1"))
            return new(false, "configured SMTP certificate does not permit TLS server authentication");

        var current = now ?? DateTimeOffset.UtcNow;
        if (certificate.NotBefore.ToUniversalTime() > current)
            return new(false, "configured SMTP certificate is not yet valid");
        if (certificate.NotAfter.ToUniversalTime() <= current)
            return new(false, "configured SMTP certificate has expired");

        try
        {
            // Probe the RSA or ECDSA private key with a real signing operation.
            var data = "evmetec SMTP private-key probe"u8;
            // RSA is tried before ECDSA, and a null key from one accessor moves on to the next.
            // Only a non-empty signature yields Usable.
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null)
            {
                var signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return signature.Length == 0
                    ? new(false, "RSA private-key signing operation returned an empty signature")
                    : new(true, "RSA private-key signing operation succeeded");
            }
            using var ecdsa = certificate.GetECDsaPrivateKey();
            if (ecdsa is not null)
            {
                var signature = ecdsa.SignData(data, HashAlgorithmName.SHA256);
                return signature.Length == 0
                    ? new(false, "ECDSA private-key signing operation returned an empty signature")
                    : new(true, "ECDSA private-key signing operation succeeded");
            }
            return new(false, "configured SMTP certificate does not expose an RSA or ECDSA private key");
        }
        catch (Exception exception) when (exception is CryptographicException or UnauthorizedAccessException)
        {
            // Only cryptographic and access-denied failures become an unusable result, with the
            // message passed through SensitiveText.DiagnosticDetail before it reaches Evidence.
            // Any other exception propagates.
            return new(false, "SMTP private-key signing operation failed: " + Operations.SensitiveText.DiagnosticDetail(exception.Message, exception.GetType().Name));
        }
    }

    /// <summary>
    /// Unlike the SMTP probe, a missing EKU extension fails here, because client-auth must be
    /// listed explicitly. No dates are checked and the key is never used.
    /// </summary>
    public static bool IsUsableIdentityCertificate(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
            return false;

        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is null)
            return false;

        return eku.EnhancedKeyUsages.OfType<Oid>().Any(usage => usage.Value == "1.3.6.1.5.5.7.3.2");
    }

    /// <summary>
    /// Follows the same sequence as the SMTP probe, but only an RSA key qualifies, so an ECDSA
    /// identity certificate fails with the RSA-specific message.
    /// </summary>
    public static IdentityPrivateKeyProbe ProbeIdentityPrivateKey(X509Certificate2? certificate, DateTimeOffset? now = null)
    {
        if (certificate is null)
            return new(false, "configured certificate was not found");
        if (!certificate.HasPrivateKey)
            return new(false, "configured certificate has no private key");
        if (!IsUsableIdentityCertificate(certificate))
            return new(false, "configured certificate is not a client-auth identity certificate");

        var current = now ?? DateTimeOffset.UtcNow;
        if (certificate.NotBefore.ToUniversalTime() > current)
            return new(false, "configured certificate is not yet valid");
        if (certificate.NotAfter.ToUniversalTime() <= current)
            return new(false, "configured certificate has expired");

        try
        {
            using var key = certificate.GetRSAPrivateKey();
            if (key is null)
                return new(false, "configured certificate does not expose the required RSA private key");

            var signature = key.SignData("evmetec identity private-key probe"u8, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return signature.Length == 0
                ? new(false, "RSA private-key signing operation returned an empty signature")
                : new(true, "RSA private-key signing operation succeeded");
        }
        catch (Exception exception) when (exception is CryptographicException or UnauthorizedAccessException)
        {
            return new(false, "RSA private-key signing operation failed: " + Operations.SensitiveText.DiagnosticDetail(exception.Message, exception.GetType().Name));
        }
    }

    /// <summary>
    /// Exporting to a passwordless PFX and reloading it with MachineKeySet and PersistKeySet turns
    /// the ephemeral key into a persisted machine key. PrivateKeyPath needs that persisted key to
    /// locate the key file for the ACL step.
    /// </summary>
    private static string Install(X509Certificate2 certificate)
    {
        using var durable = X509CertificateLoader.LoadPkcs12(
            certificate.Export(X509ContentType.Pfx),
            password: null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

        return AddOwnedCertificate(durable);
    }

    /// <summary>
    /// The certificate is added first because the ACL step needs the stored, persisted key. If the
    /// ACL step throws for any reason, the entry is removed and the key deleted, ignoring
    /// cryptographic errors in both, and the original exception is rethrown.
    /// </summary>
    private static string AddOwnedCertificate(X509Certificate2 certificate)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        try
        {
            RestrictPrivateKeyAcl(certificate, "NT SERVICE\\evmetec");
            return certificate.Thumbprint;
        }
        catch
        {
            try
            {
                try { store.Remove(certificate); }
                catch (CryptographicException) { }
            }
            finally
            {
                DeletePrivateKey(certificate, ignoreCryptographicFailure: true);
            }
            throw;
        }
    }

    private static bool IsOwnedIdentityCertificate(X509Certificate2 certificate)
    {
        // CreateLocalCertificate names the subject and issuer exactly
        // evmetec. Combine that owner marker with client-auth EKU so an
        // unrelated evmetec-named certificate cannot be deleted by chance.
        if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "evmetec", StringComparison.Ordinal) || !string.Equals(certificate.Subject, certificate.Issuer, StringComparison.Ordinal))
            return false;

        // Uses the same EKU test as IsUsableIdentityCertificate but skips the private-key check,
        // so a certificate whose key is already lost still counts as owned and can be removed.
        var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is null)
            return false;

        return eku.EnhancedKeyUsages.OfType<Oid>().Any(usage => usage.Value == "1.3.6.1.5.5.7.3.2");
    }

    /// <summary>
    /// Only CNG keys are deleted, and deleting one removes it from the key storage provider, not
    /// just from this object. An RSA key of another type, or no RSA key, leads to the ECDSA
    /// attempt, and a non-CNG ECDSA key is left in place without error.
    /// </summary>
    private static void DeletePrivateKey(X509Certificate2 certificate, bool ignoreCryptographicFailure)
    {
        try
        {
            using var key = certificate.GetRSAPrivateKey();
            if (key is RSACng rsa)
                rsa.Key.Delete();
            else
            {
                using var ecdsa = certificate.GetECDsaPrivateKey();
                if (ecdsa is ECDsaCng elliptic)
                    elliptic.Key.Delete();
            }
        }
        catch (CryptographicException) when (ignoreCryptographicFailure)
        {
            // The private key may already be gone.
        }
    }

    // Returns the CNG key file backing a certificate.
    public static string PrivateKeyPath(X509Certificate2 certificate)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows certificate private-key paths are available only on Windows.");
        using var rsa = certificate.GetRSAPrivateKey();
        // The CNG unique name serves as the file name inside the machine keys folder. RSA is tried
        // first, and ECDSA only when RSA gives no name.
        string? name = rsa is RSACng cng ? cng.Key.UniqueName : null;
        if (string.IsNullOrWhiteSpace(name))
        {
            using var ecdsa = certificate.GetECDsaPrivateKey();
            name = ecdsa is ECDsaCng ec ? ec.Key.UniqueName : null;
        }
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("The certificate private key is not a persisted Windows CNG RSA or ECDSA key.");
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The path is built under the common application data folder without checking that the
        // file exists, so a missing file surfaces later when SetAccessControl runs.
        return Path.Combine(programData, "Microsoft", "Crypto", "Keys", name);
    }

    // Explicit local-administrator plus named-service read ACL. Do not inherit
    // the broader key directory ACL.
    public static void RestrictPrivateKeyAcl(X509Certificate2 certificate, string serviceAccount)
    {
        var path = PrivateKeyPath(certificate);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Translate throws if the account name does not resolve. Inside AddOwnedCertificate, that
        // triggers the rollback of the store add.
        var service = (SecurityIdentifier)new NTAccount(serviceAccount).Translate(typeof(SecurityIdentifier));
        var security = new FileSecurity();
        // Marking the ACL protected with preserveInheritance false drops every inherited entry, so
        // the two rules added below make up the entire DACL.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(administrators);
        security.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Read, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Evidence holds either the success message or the reason for the first failed check.
    /// </summary>
    public sealed record IdentityPrivateKeyProbe(bool Usable, string Evidence);
    public sealed record SmtpCertificateProbe(bool Usable, string Evidence);
    /// <summary>
    /// Created is false when the thumbprint was already stored and only its ACL was reapplied.
    /// </summary>
    public sealed record CertificateInstallation(string Thumbprint, bool Created);
}
