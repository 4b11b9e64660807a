using EvmeTec.Graph;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

// Owned by the live doctor and provisioning issue.
internal sealed class Doctor(AppConfiguration configuration, QueueStore queueStore, LicenseService licenseService, GraphTransport graphTransport)
{
    internal Task<IReadOnlyList<DoctorCheck>> RunAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}

// Owned by the live doctor and provisioning issue.
internal static class ProvisioningOutput
{
    internal static string SafeErrorSummary(string errorOutput) => throw new NotImplementedException();
}
