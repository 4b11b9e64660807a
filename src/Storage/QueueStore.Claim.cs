/*
 * Claims the oldest due message from the SQLite queue inside one transaction, checking every
 * metadata column and the spool payload file before the row is marked as sending. Rows with bad
 * storage types or values go to QuarantineClaimAsync. A missing payload file, or one that is a
 * filesystem redirection, marks the row dead directly. When no row is due, a second scan looks for
 * a queued row with a malformed retry timestamp and quarantines it, because the main query's time
 * comparison may never select such a row. The method returns null in every case except a
 * successful claim.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using EvmeTec.Operations;
using EvmeTec.Policy;
using System.Text;

namespace EvmeTec.Storage;

public sealed partial class QueueStore
{
    /// <summary>
    /// Returns the message with an attempt number one above the stored count. Null covers both
    /// "nothing due" and "a bad row was handled", so callers cannot tell these apart from the
    /// return value.
    /// </summary>
    public async Task<DispatchMessage?> TryClaimAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Takes queued or retry rows whose retry time is unset or strictly before now, ordered by
        // created_ms with id breaking ties. Index 7 is selected as NULL and never read, which
        // keeps the recipient list at index 8 and the retry time at index 9.
        command.CommandText = """
            SELECT id,device_id,created_ms,size_bytes,smtp_mail_from,recipient_count,attempt_count,NULL,smtp_rcpt_to,next_attempt_ms FROM messages WHERE state IN ('queued','retry') AND (next_attempt_ms IS NULL OR next_attempt_ms < $now) ORDER BY created_ms, id LIMIT 1
            """;
        command.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        await using var queueReader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await queueReader.ReadAsync(cancellationToken))
        {
            // The reader is disposed before another command is issued on the same connection.
            await queueReader.DisposeAsync();
            await using (var scan = connection.CreateCommand())
            {
                scan.Transaction = transaction;
                // In SQLite any text value sorts above every integer, so a text next_attempt_ms
                // never passes the "< $now" test above. This scan is what finds such rows.
                scan.CommandText = "SELECT id,next_attempt_ms FROM messages WHERE state IN ('queued','retry') AND next_attempt_ms IS NOT NULL AND (typeof(next_attempt_ms) <> 'integer' OR next_attempt_ms < 0)";
                scan.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
                await using var reader = await scan.ExecuteReaderAsync(cancellationToken);
                string? malformedId = null;
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Only the first malformed row is quarantined on each call. Any others are
                    // found on later calls.
                    if (reader.GetFieldType(1) != typeof(long) || reader.GetInt64(1) < 0)
                    {
                        malformedId = reader.GetString(0);
                        break;
                    }
                }
                await reader.DisposeAsync();
                if (malformedId is not null)
                {
                    await QuarantineClaimAsync(connection, transaction, malformedId, "invalid-retry-at", "Queue metadata contains an invalid retry timestamp", cancellationToken);
                    return null;
                }
                // Nothing is due and nothing is malformed, so the rollback ends the transaction
                // without changes.
                await transaction.RollbackAsync(cancellationToken);
                return null;
            }
        }
        var id = queueReader.GetString(0);
        // Device and sender are checked together. If either is not text, both become empty and the
        // row is quarantined as invalid-queue-types.
        bool claimColumnTypesOk = queueReader.GetFieldType(1) == typeof(string)
            && queueReader.GetFieldType(4) == typeof(string);
        bool claimCreatedValueOk = !queueReader.IsDBNull(2)
            && queueReader.GetFieldType(2) == typeof(long)
            && queueReader.GetInt64(2) >= 0;
        // A bad type maps to a sentinel ("", default, -1), so the reader can be drained fully
        // before any decision; the checks below reject these sentinels.
        string device = claimColumnTypesOk ? queueReader.GetString(1) : "";
        DateTimeOffset created = claimCreatedValueOk ? DateTimeOffset.FromUnixTimeMilliseconds(queueReader.GetInt64(2)) : default;
        bool sizeTypeOk = queueReader.GetFieldType(3) == typeof(long);
        long size = sizeTypeOk ? queueReader.GetInt64(3) : -1;
        string sender = claimColumnTypesOk ? queueReader.GetString(4) : "";
        bool recipientTypeOk = queueReader.GetFieldType(5) == typeof(long);
        long recipients = recipientTypeOk ? queueReader.GetInt64(5) : -1;
        bool attemptsTypeOk = queueReader.GetFieldType(6) == typeof(long);
        long attempts = attemptsTypeOk ? queueReader.GetInt64(6) : -1;
        bool hasRecipientList = !queueReader.IsDBNull(8);
        bool retryRecipientTypeOk = !hasRecipientList || queueReader.GetFieldType(8) == typeof(string);
        // NULL means no stored recipient list. Text that ParseRecipients returns null for is
        // caught by the hasRecipientList check below.
        var retryRecipients = queueReader.IsDBNull(8) || !retryRecipientTypeOk ? null : ParseRecipients(queueReader.GetString(8));
        bool nextValueOk = queueReader.IsDBNull(9)
            || (queueReader.GetFieldType(9) == typeof(long) && queueReader.GetInt64(9) >= 0);
        DateTimeOffset? next = nextValueOk && !queueReader.IsDBNull(9) ? DateTimeOffset.FromUnixTimeMilliseconds(queueReader.GetInt64(9)) : null;
        await queueReader.DisposeAsync();
        if (!nextValueOk)
        {
            await QuarantineClaimAsync(connection, transaction, id, "invalid-retry-at", "Queue metadata contains an invalid retry timestamp", cancellationToken);
            return null;
        }
        // A null next compares false here, so rows with no retry time go on to the remaining
        // checks.
        if (next > now)
        {
            await transaction.RollbackAsync(cancellationToken);
            return null;
        }
        if (!claimColumnTypesOk || !retryRecipientTypeOk || (hasRecipientList && retryRecipients is null))
        {
            await QuarantineClaimAsync(connection, transaction, id, "invalid-queue-types", "Queue metadata contains an invalid SQLite storage type", cancellationToken);
            return null;
        }
        if (!claimCreatedValueOk)
        {
            await QuarantineClaimAsync(connection, transaction, id, "invalid-created-at", "Queue metadata contains an invalid creation timestamp", cancellationToken);
            return null;
        }
        // The size cap is 2^40 bytes. Keeping attempts below int.MaxValue lets attempts + 1 fit in
        // an int when the value is cast further down. The device value must be non-blank and at
        // most 64 characters.
        if (!sizeTypeOk || size < 0 || size > 1099511627776L
            || !recipientTypeOk || recipients is < 1 or > SetupConfiguration.MaximumRecipients
            || !attemptsTypeOk || attempts is < 0 or >= int.MaxValue
            || !DevicePolicy.IsValidMailbox(sender)
            || string.IsNullOrWhiteSpace(device)
            || device.Length > 64)
        {
            await QuarantineClaimAsync(connection, transaction, id, "invalid-queue-metadata", "Queue metadata contains an invalid size, recipient count, attempt count, sender, or draft identifier", cancellationToken);
            return null;
        }
        var path = PayloadPath(id);
        // This path skips QuarantineClaimAsync: the row is marked dead with its retry time cleared
        // and committed here, so it is not selected again.
        if (!File.Exists(path))
        {
            await using var missing = connection.CreateCommand();
            missing.Transaction = transaction;
            missing.CommandText = "UPDATE messages SET state='dead', next_attempt_ms=NULL, last_error_class='corrupted', last_error_code='missing-spool-payload', last_error_text='Accepted spool payload is missing' WHERE id=$id";
            missing.Parameters.AddWithValue("$id", id);
            await missing.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return null;
        }
        // A reparse point, such as a symlink or junction, is treated like a missing file: the row
        // is marked dead rather than the redirected target being read.
        if (IsReparsePoint(path))
        {
            await using var redirected = connection.CreateCommand();
            redirected.Transaction = transaction;
            redirected.CommandText = "UPDATE messages SET state='dead', next_attempt_ms=NULL, last_error_class='corrupted', last_error_code='redirected-spool-payload', last_error_text='Accepted spool payload is a filesystem redirection' WHERE id=$id";
            redirected.Parameters.AddWithValue("$id", id);
            await redirected.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return null;
        }
        var info = new FileInfo(path);
        // Example: metadata says 2048 bytes but the file holds 2000, so the row is quarantined as
        // payload-size-mismatch.
        if (info.Length != size)
        {
            await QuarantineClaimAsync(connection, transaction, id, "payload-size-mismatch", "Accepted spool payload length does not match queue metadata", cancellationToken);
            return null;
        }
        int recipientCount = (int)recipients;
        // Example: a stored attempt_count of 2 gives attempt 3, and this value is written back to
        // the row.
        int attempt = (int)attempts + 1;
        // A stored recipient list must hold exactly recipient_count entries and pass
        // IsCanonicalRecipientSet.
        if (retryRecipients is not null && (retryRecipients.Count != recipientCount
            || !IsCanonicalRecipientSet(retryRecipients)))
        {
            await QuarantineClaimAsync(connection, transaction, id, "invalid-envelope-recipients", "Queue metadata contains invalid SMTP envelope recipients", cancellationToken);
            return null;
        }
        var message = new QueuedMessage(id, device, created, size, path, sender, recipientCount, retryRecipients);
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The state guard in the WHERE clause limits the update to rows still queued or retried.
        // Error fields are cleared for the new attempt. The affected row count is not checked
        // before committing.
        update.CommandText = "UPDATE messages SET state='sending', attempt_count=$attempt, last_error_class=NULL, last_error_code=NULL, last_error_text=NULL WHERE id=$id AND state IN ('queued','retry')";
        update.Parameters.AddWithValue("$attempt", attempt);
        update.Parameters.AddWithValue("$id", message.Id);
        await update.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new DispatchMessage(message, attempt);
    }
}
