using System.Text.Json;
using EvmeTec.Graph;

namespace EvmeTec.Operations;

// Owned by the service start and admin channel issue.
internal sealed class AdminClient(string tokenPath) : IDisposable
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal Task<AdminStatus> StatusAsync() => throw new NotImplementedException();
    internal Task<byte[]> QueueAsync(string action, string? id, int? limit, string? state = null) => throw new NotImplementedException();
    internal Task<string> DeviceDefaultSenderAsync() => throw new NotImplementedException();
    internal Task<AdminDeviceCreated> CreateDeviceAsync(AdminDeviceInput input) => throw new NotImplementedException();
    internal Task<byte[]> DeviceAsync(string action, string? id) => throw new NotImplementedException();
    internal Task<byte[]> DiagnosticsAsync(string action) => throw new NotImplementedException();
    internal Task<IReadOnlyList<DoctorCheck>> DoctorAsync() => throw new NotImplementedException();
    internal Task<AdminLicenseStatus> LicenseStatusAsync() => throw new NotImplementedException();
    internal Task<AdminLicenseStatus> ActivateLicenseAsync(string key) => throw new NotImplementedException();
    internal Task<byte[]> CertificateStatusAsync() => throw new NotImplementedException();
    internal Task<DeliveryResult> TestDeliveryAsync(string recipient) => throw new NotImplementedException();
    internal Task<string> CreateSupportBundleAsync() => throw new NotImplementedException();
    internal Task<AdminCertificateActivated> ActivateCertificateAsync(string thumbprint) => throw new NotImplementedException();

    public void Dispose() => _ = tokenPath;
}
