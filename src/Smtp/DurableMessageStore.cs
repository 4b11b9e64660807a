using System.Buffers;
using Microsoft.Extensions.Logging;
using EvmeTec.Operations;
using EvmeTec.Storage;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace EvmeTec.Smtp;

// Owned by the SMTP intake issue.
internal sealed class DurableMessageStore(QueueStore queueStore, AppConfiguration configuration, LicenseService licenseService,
    Func<string, long> availableDiskBytes, ILogger<SmtpIngress>? logger) : MessageStore
{
    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken) => throw new NotImplementedException();
}
