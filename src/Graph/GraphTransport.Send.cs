namespace EvmeTec.Graph;

public sealed partial class GraphTransport
{
    // Owned by the Microsoft 365 delivery issue.
    private Task<DeliveryResult> SendMimeAsync(string tenantId, string clientId, string mailbox, string certificateThumbprint,
        Stream mime, CancellationToken cancellationToken) => throw new NotImplementedException();

    // Owned by the Microsoft 365 delivery issue.
    private Task<DeliveryResult> SendDraftAsync(string tenantId, string clientId, string mailbox, string certificateThumbprint,
        Stream mime, string? protectedTemporaryDirectory, CancellationToken cancellationToken, IReadOnlyList<string>? envelopeRecipients) => throw new NotImplementedException();
}
