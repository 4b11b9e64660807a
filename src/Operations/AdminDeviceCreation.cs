using EvmeTec.Policy;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

/// <summary>The device values the CLI gathers for "device add".</summary>
internal sealed record AdminDeviceInput(
    string Name,
    string Source,
    string Sender,
    string? Username,
    SenderMode SenderMode,
    RecipientPolicy RecipientPolicy,
    HashSet<string> Recipients,
    DeviceTlsMode? TlsMode);

internal sealed record AdminDeviceCreated(
    string id,
    string name,
    string smtpServer,
    int Port,
    string sender,
    string authentication,
    string sourceAllowed,
    string? generatedPassword);

internal static class AdminDeviceCreation
{
    // Owned by the service start and admin channel issue.
    internal static Task<AdminDeviceCreated> CreateAsync(AppConfiguration configuration, QueueStore store,
        AdminDeviceInput input, CancellationToken cancellationToken) => throw new NotImplementedException();
}
