/*
 * Runs a background loop that once a day looks up the configured Microsoft 365 certificate in the
 * local machine's personal store and logs when it is missing or its expiry state is anything other
 * than healthy. Nothing is checked when no thumbprint is configured, and lookup failures are
 * logged instead of ending the loop.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using EvmeTec.Identity;

namespace EvmeTec.Operations;

public sealed class CertificateExpiryWorker(AppConfiguration configuration, ILogger<CertificateExpiryWorker> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            EmitStatus();
            // Cancelling stoppingToken makes the delay throw, so the worker stops during the wait.
            await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
        }
    }
    private void EmitStatus()
    {
        if (string.IsNullOrWhiteSpace(configuration.Microsoft365.CertificateThumbprint)) return;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine); store.Open(OpenFlags.ReadOnly);
            // Spaces are stripped before matching; passing false means expired or otherwise
            // invalid certificates are still found so their state can be reported.
            var certificate = store.Certificates.Find(X509FindType.FindByThumbprint,
                configuration.Microsoft365.CertificateThumbprint.Replace(" ", "", StringComparison.Ordinal), false)
                .OfType<X509Certificate2>().FirstOrDefault();
            if (certificate is null) { logger.LogError("Configured certificate is missing"); return; }
            var state = CertificateManager.ExpiryState(certificate.NotAfter, DateTimeOffset.UtcNow);
            if (state != "healthy") logger.LogWarning("Certificate expiry state is {ExpiryState}; expires {ExpiresAt}",
                state, certificate.NotAfter);
        }
        catch (Exception exception) { logger.LogError("Unable to inspect configured certificate; errorType={ErrorType}; errorDetail={ErrorDetail}", exception.GetType().Name, SensitiveText.DiagnosticDetail(exception.Message, exception.GetType().Name)); }
    }
}
