using System.Buffers;
using Microsoft.Extensions.Logging;
using EvmeTec.Operations;
using EvmeTec.Storage;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace EvmeTec.Smtp;

/// <summary>
/// Accepts a submitted message only when the licence allows new submissions and the disk and the
/// queue have room for it, and answers 250 only after QueueStore has made it durable.
/// </summary>
internal sealed class DurableMessageStore(QueueStore queueStore, AppConfiguration configuration, LicenseService licenseService,
    Func<string, long> availableDiskBytes, ILogger<SmtpIngress>? logger) : MessageStore
{
    private const string DeviceIdKey = "evmetec.device_id";
    // One instance serves every session, so messages still being written are reserved here and
    // counted against the disk and queue limits of the sessions running beside them.
    private readonly object reservationGate = new();
    private int reservedMessages;
    private long reservedBytes;

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        // The gate comes first and fails closed: an unreadable licence state refuses like a
        // missing one. The reply is temporary so devices keep the message while the operator
        // repairs the licence.
        bool licensed;
        try { licensed = licenseService.AllowsSubmission(DateTimeOffset.UtcNow); }
        catch { licensed = false; }
        if (!licensed)
            return new SmtpResponse(SmtpReplyCode.Aborted,
                "4.7.0 licence does not permit new submissions");
        long size = buffer.Length;
        if (size > configuration.Smtp.MaxMessageBytes)
            return new SmtpResponse(SmtpReplyCode.SizeLimitExceeded,
                "5.3.4 message exceeds the configured size limit");
        // The sender filter sets the device id before any recipient is accepted; without it no
        // device is known to own the message.
        if (!context.Properties.TryGetValue(DeviceIdKey, out var value) || value is not string deviceId)
            return new SmtpResponse(SmtpReplyCode.MailboxUnavailable, "5.7.1 device authorization denied");
        var sender = PolicyMailboxFilter.Address(transaction.From);
        var recipients = transaction.To.Select(PolicyMailboxFilter.Address).ToArray();
        var reserved = false;
        try
        {
            var (messages, bytes) = await queueStore.GetSpoolCapacityTotalsAsync(cancellationToken);
            var available = availableDiskBytes(configuration.StorageRoot);
            lock (reservationGate)
            {
                if (!DiskPressure.CanReserve(available, reservedBytes, size))
                    return new SmtpResponse(SmtpReplyCode.InsufficientStorage,
                        "4.3.1 insufficient system storage");
                if (!QueueCapacity.CanReserve(messages, bytes, reservedMessages, reservedBytes,
                        configuration.Queue.MaxMessages, configuration.Queue.MaxBytes, size))
                    return new SmtpResponse(SmtpReplyCode.InsufficientStorage, "4.3.1 queue limit reached");
                reservedMessages++;
                reservedBytes += size;
                reserved = true;
            }
            await using var message = new SequenceReadStream(buffer);
            var queued = await queueStore.PersistAsync(Path.Combine(configuration.StorageRoot, "spool"),
                deviceId, sender, recipients, message, configuration.Smtp.MaxMessageBytes,
                configuration.Queue.MaxMessages, configuration.Queue.MaxBytes, cancellationToken);
            return new SmtpResponse(SmtpReplyCode.Ok, "2.0.0 queued as " + queued.Id);
        }
        catch (QueueCapacityExceededException)
        {
            // The store's own check under its writer lock is the final word on the queue limits.
            return new SmtpResponse(SmtpReplyCode.InsufficientStorage, "4.3.1 queue limit reached");
        }
        catch (ArgumentException exception) when (exception.ParamName == "recipients")
        {
            // The store refuses duplicate spellings of one mailbox and addresses it cannot
            // deliver to, rather than merging them.
            return new SmtpResponse(SmtpReplyCode.TransactionFailed,
                "5.1.3 envelope recipients must be unique valid mailboxes");
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            try { logger?.LogError(
                new EventId(2200, "smtp_persistence_failed"),
                "SMTP durable persistence failed; this transaction was not accepted. Inspect " +
                "protected queue storage and free space before retrying."); }
            catch { } // A logging failure must not change the reply.
            return new SmtpResponse(SmtpReplyCode.Aborted,
                "4.3.0 message could not be stored durably; try again later");
        }
        finally
        {
            if (reserved)
                lock (reservationGate)
                {
                    reservedMessages--;
                    reservedBytes -= size;
                }
        }
    }
}
