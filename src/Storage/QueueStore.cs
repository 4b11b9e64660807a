/*
 * Keeps the message queue in SQLite, with each message's payload in a file under the spool
 * directory beside the database. It also toggles and removes devices. Persisting writes the
 * payload to a temporary file, forces it to disk and renames it to its final path. Then, holding
 * the persistenceWriter gate, it checks capacity and inserts a 'queued' row. Delivery outcomes
 * move a row out of 'sending' only through statements guarded by state='sending', so a row that
 * has already changed state makes the call throw. The totals methods count rows and leftover
 * temporary payloads with additions that saturate at long.MaxValue.
 */
using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EvmeTec.Operations;
using EvmeTec.Policy;

namespace EvmeTec.Storage;

public sealed partial class QueueStore
{
    /// <summary>
    /// The caller's id is resolved against the current device list and replaced by the stored
    /// device's Id before the UPDATE. The method returns false when nothing resolves, and true only
    /// when exactly one row changed.
    /// </summary>
    public async Task<bool> SetDeviceEnabledAsync(string id, bool enabled, CancellationToken cancellationToken = default)
    {
        var device = DevicePolicy.ResolveDeviceId(await ListDevicesAsync(cancellationToken), id);
        if (device is null) return false;
        id = device.Id;
        using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // updated_ms holds UTC Unix milliseconds.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        command.CommandText = "UPDATE devices SET enabled=$enabled, updated_ms=$updatedMs WHERE id=$id";
        command.Parameters.AddWithValue("$enabled", enabled ? 1 : 0);
        command.Parameters.AddWithValue("$updatedMs", now);
        command.Parameters.AddWithValue("$id", id);
        int changed = await command.ExecuteNonQueryAsync(cancellationToken);
        return changed == 1;
    }

    /// <summary>
    /// Resolves the id like SetDeviceEnabledAsync, then deletes only the device row. No payload
    /// files or message rows are touched here.
    /// </summary>
    public async Task<bool> RemoveDeviceAsync(string id, CancellationToken cancellationToken = default)
    {
        var device = DevicePolicy.ResolveDeviceId(await ListDevicesAsync(cancellationToken), id);
        if (device is null) return false;
        id = device.Id;
        using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM devices WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        int changed = await command.ExecuteNonQueryAsync(cancellationToken);
        return changed == 1;
    }

    public Task<DispatchMessage?> ClaimNextAsync(CancellationToken cancellationToken = default) =>
        TryClaimAsync(DateTimeOffset.UtcNow, cancellationToken);

    /// <summary>
    /// Turns a claimed row into a 'dead' message with error class 'corrupted' and zeroes its
    /// recipient and attempt counts. created_ms is overwritten with the current time. The method
    /// commits the transaction it is given, so the caller must not issue further commands on that
    /// transaction.
    /// </summary>
    private async Task QuarantineClaimAsync(SqliteConnection connection, SqliteTransaction transaction, string id, string code, string text, CancellationToken cancellationToken)
    {
        long size = 0;
        string? payload = PayloadPath(id);
        // size stays 0 when the path is null, the file is missing, or the path is a reparse point.
        if (payload is not null && File.Exists(payload) && !IsReparsePoint(payload)) size = new FileInfo(payload).Length;
        await using var corrupt = connection.CreateCommand();
        corrupt.Transaction = transaction;
        corrupt.CommandText = "UPDATE messages SET state='dead', created_ms=$createdMs, size_bytes=$size, recipient_count=0, attempt_count=0, next_attempt_ms=NULL, last_error_class='corrupted', last_error_code=$code, last_error_text=$text WHERE id=$id";
        corrupt.Parameters.AddWithValue("$createdMs", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        corrupt.Parameters.AddWithValue("$size", size);
        corrupt.Parameters.AddWithValue("$code", code);
        corrupt.Parameters.AddWithValue("$text", text);
        corrupt.Parameters.AddWithValue("$id", id);
        await corrupt.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// The existence check, row delete and watermark update run in one transaction. The payload
    /// file is removed only after the commit, so a crash before the commit leaves both the row and
    /// its file in place.
    /// </summary>
    public async Task MarkSentAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT id FROM messages WHERE id=$id AND state='sending'";
        select.Parameters.AddWithValue("$id", id);
        // Null means the row is gone or no longer in 'sending'. Both cases roll back and throw.
        if (await select.ExecuteScalarAsync(cancellationToken) is null)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new InvalidOperationException("Queue message no longer exists while completing delivery.");
        }
        string? path = PayloadPath(id);
        // Captured once so the watermark records a single instant for this completion.
        DateTimeOffset acceptedAt = DateTimeOffset.UtcNow;

        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "DELETE FROM messages WHERE id=$id AND state='sending'";
        update.Parameters.AddWithValue("$id", id);
        // The delete repeats the state guard, and any row count other than one aborts before the
        // watermark changes.
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("Queue message left the sending state while completing delivery.");

        await using var watermark = connection.CreateCommand();
        watermark.Transaction = transaction;
        // The upsert keeps the larger of the stored and new values, compared as integers because
        // the setting is stored as text. For example, stored "1700" and new "1699" leave "1700".
        watermark.CommandText = "INSERT INTO settings(key,value) VALUES($key,$now) ON CONFLICT(key) DO UPDATE SET value=CASE WHEN CAST(excluded.value AS INTEGER) > CAST(settings.value AS INTEGER) THEN excluded.value ELSE settings.value END";
        watermark.Parameters.AddWithValue("$key", LastMicrosoftAcceptedAtMsSetting);
        // Invariant culture keeps the stored digits parseable by the integer CAST above.
        watermark.Parameters.AddWithValue("$now", acceptedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
        await watermark.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // Deleted after the commit and best effort, so a leftover file can remain without the row.
        if (path is not null) DeletePayloadBestEffort(path);
    }

    /// <summary>
    /// Error fields are trimmed by SensitiveText to 128 or 512 characters, with fallbacks when they
    /// are absent. A non-permanent failure becomes 'retry' at retryAt. A permanent failure becomes
    /// 'dead' under a transaction.
    /// </summary>
    public async Task MarkFailedAsync(string id, bool permanent, string? errorClass, string? errorCode, string? errorText, DateTimeOffset? retryAt, CancellationToken cancellationToken = default)
    {
        errorClass = SensitiveText.OperationalDetail(errorClass, "unknown", 128);
        errorCode = SensitiveText.OperationalDetail(errorCode, "unknown", 128);
        errorText = SensitiveText.DiagnosticDetail(errorText, "No additional detail was provided.", 512);
        if (!permanent)
        {
            // A null retryAt stores NULL in next_attempt_ms.
            await UpdateStateAsync(id, "retry", errorClass, errorCode, errorText, retryAt, cancellationToken);
            return;
        }

        using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT id FROM messages WHERE id=$id AND state='sending'";
        select.Parameters.AddWithValue("$id", id);
        if (await select.ExecuteScalarAsync(cancellationToken) is null)
        {
            await transaction.RollbackAsync(cancellationToken);
            throw new InvalidOperationException("Queue message is not in the sending state while completing a failed delivery.");
        }
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // Dead rows keep their payload file and attempt_count; only the state, schedule and error
        // columns change.
        update.CommandText = "UPDATE messages SET state='dead', next_attempt_ms=NULL, last_error_class=$class, last_error_code=$code, last_error_text=$text WHERE id=$id AND state='sending'";
        update.Parameters.AddWithValue("$class", errorClass);
        update.Parameters.AddWithValue("$code", errorCode);
        update.Parameters.AddWithValue("$text", errorText);
        update.Parameters.AddWithValue("$id", id);
        if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("Queue message left the sending state while completing a failed delivery.");
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// A single UPDATE without a transaction; the state='sending' condition makes it a
    /// compare-and-set. Null error values are stored as NULL, and zero matched rows throws.
    /// </summary>
    private async Task UpdateStateAsync(string id, string state, string? errorClass, string? errorCode, string? errorText, DateTimeOffset? retryAt, CancellationToken cancellationToken)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE messages SET state=$state, next_attempt_ms=$nextMs, last_error_class=$class, last_error_code=$code, last_error_text=$text WHERE id=$id AND state='sending'";
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$nextMs", retryAt is null ? DBNull.Value : retryAt.Value.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$class", errorClass ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$code", errorCode ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$text", errorText ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$id", id);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("Queue message is not in the sending state while completing a delivery attempt.");
    }

    /// <summary>
    /// Used when no recipient list is known: recipients are stored as NULL and recipientCount is
    /// taken as given.
    /// </summary>
    public async Task<QueuedMessage> PersistAsync(string spoolRoot, string deviceId, string sender, int recipientCount, Stream message, long maxMessageBytes = 31_457_280L, int maxMessages = 10_000, long maxQueueBytes = 5_368_709_120L, CancellationToken cancellationToken = default)
    {
        return await PersistAsync(spoolRoot, deviceId, sender, null, recipientCount, message, maxMessageBytes, maxMessages, maxQueueBytes, cancellationToken);
    }

    public async Task<QueuedMessage> PersistAsync(string spoolRoot, string deviceId, string sender, IReadOnlyList<string> recipients, Stream message, long maxMessageBytes = 31_457_280L, int maxMessages = 10_000, long maxQueueBytes = 5_368_709_120L, CancellationToken cancellationToken = default)
    {
        // Recipients are canonicalized before deduplication, so two inputs that canonicalize to
        // the same mailbox leave one entry. The length then differs from recipients.Count, and the
        // call throws.
        string[] canonicalRecipients = recipients.Select(DevicePolicy.CanonicalizeMailbox).Distinct(StringComparer.Ordinal).ToArray();
        if (canonicalRecipients.Length != recipients.Count)
            throw new ArgumentException("SMTP envelope recipients must be unique mailboxes.", nameof(recipients));
        return await PersistAsync(spoolRoot, deviceId, sender, canonicalRecipients, canonicalRecipients.Length, message, maxMessageBytes, maxMessages, maxQueueBytes, cancellationToken);
    }

    private async Task<QueuedMessage> PersistAsync(string spoolRoot, string deviceId, string sender, IReadOnlyList<string>? recipients, int recipientCount, Stream message, long maxMessageBytes, int maxMessages, long maxQueueBytes, CancellationToken cancellationToken)
    {
        // Validation runs only when a list is supplied. It needs between 1 and
        // SetupConfiguration.MaximumRecipients entries, each a valid mailbox.
        if (recipients is not null && (recipients.Count is < 1 or > SetupConfiguration.MaximumRecipients || recipients.Any(recipient => !DevicePolicy.IsValidMailbox(recipient))))
            throw new ArgumentException("SMTP envelope recipients must be valid mailboxes.", nameof(recipients));
        // spoolRoot must resolve, case-insensitively, to the "spool" directory next to the
        // database file. Any other root is rejected before anything is written.
        string protectedSpool = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(databasePath)!, "spool"));
        if (!string.Equals(Path.GetFullPath(spoolRoot), protectedSpool, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Spool root must be the protected spool directory beside the queue database.", nameof(spoolRoot));
        // The "D" format gives a hyphenated 36-character GUID, used both as the row id and in the
        // file names.
        string id = Guid.NewGuid().ToString("D");
        string tempDirectory = Path.Combine(spoolRoot, "tmp");
        EnsureProtectedSpoolDirectory(spoolRoot);
        EnsureProtectedSpoolDirectory(tempDirectory);
        EnsureProtectedSpoolDirectory(Path.Combine(spoolRoot, "root"));
        string tempPath = Path.Combine(tempDirectory, id + ".eml");
        string finalPath = PayloadPath(id)!;
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
        long size;
        try
        {
            // CreateNew throws if the temporary file already exists. The buffer is 131072 bytes
            // (128 KiB), and WriteThrough asks the OS to write through its cache.
            await using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.WriteThrough | FileOptions.SequentialScan))
            {
                await message.CopyToAsync(output, cancellationToken);
                DurabilityFailpoints.Hit("after_payload_write");
                await output.FlushAsync(cancellationToken);
                // Flush(true) forces the bytes to disk before the rename, so a renamed payload is
                // already durable. The DurabilityFailpoints.Hit calls mark the crash points around
                // each step.
                output.Flush(flushToDisk: true);
                DurabilityFailpoints.Hit("after_payload_fsync");
                size = output.Length;
                // The limit is checked only after the whole stream is copied. With the default
                // 31_457_280 (30 MiB), a larger message is written in full and then rejected.
                if (size > maxMessageBytes)
                    throw new InvalidOperationException($"Message exceeds the configured limit of {maxMessageBytes} bytes.");
            }
        }
        catch
        {
            // Any failure, including cancellation or the size limit, removes the temporary file
            // before rethrowing.
            File.Delete(tempPath);
            throw;
        }
        // From here the payload sits at its final path before any row exists for it.
        File.Move(tempPath, finalPath);
        DurabilityFailpoints.Hit("after_payload_rename");
        var now = DateTimeOffset.UtcNow;
        // Holding the gate across the capacity check and the insert keeps two concurrent persists
        // from both passing the same check.
        await persistenceWriter.WaitAsync(cancellationToken);
        try
        {
            using var connection = await OpenConnectionAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

            await using var capacity = connection.CreateCommand();
            capacity.Transaction = transaction;
            // Dead messages count toward capacity because their payloads stay in the spool.
            capacity.CommandText = "SELECT id,state,size_bytes FROM messages WHERE state IN ('queued','retry','sending','dead')";
            await using (var capacityReader = await capacity.ExecuteReaderAsync(cancellationToken))
            {
                long currentMessages = 0;
                long currentBytes = 0;
                while (await capacityReader.ReadAsync(cancellationToken))
                {
                    long messageSize = ExactNonNegativeInteger(capacityReader, 2, long.MaxValue, "message size");
                    // Saturating additions cap the counters at long.MaxValue instead of wrapping.
                    currentMessages = currentMessages == long.MaxValue ? long.MaxValue : currentMessages + 1;
                    currentBytes = currentBytes > long.MaxValue - messageSize ? long.MaxValue : currentBytes + messageSize;
                }
                // Temporary files that TryGetUnownedTemporaryPayloadLength accepts are counted
                // too. This message's own file has already been renamed out of tmp, so it is not
                // counted twice.
                foreach (string temporaryPath in Directory.EnumerateFiles(tempDirectory))
                {
                    if (!TryGetUnownedTemporaryPayloadLength(temporaryPath, out long length)) continue;
                    currentMessages = currentMessages == long.MaxValue ? long.MaxValue : currentMessages + 1;
                    currentBytes = currentBytes > long.MaxValue - length ? long.MaxValue : currentBytes + length;
                }
                // size > maxQueueBytes - currentBytes tests the sum without overflowing. For
                // example, with maxQueueBytes 100 and currentBytes 90, a size of 11 gives 11 > 10
                // and is rejected. currentMessages equal to maxMessages is also rejected.
                if (currentMessages >= maxMessages || currentBytes < 0 || size < 0 || currentBytes > maxQueueBytes || size > maxQueueBytes - currentBytes)
                {
                    // The reader is closed before the rollback, and the already renamed payload is
                    // deleted so no orphan file remains.
                    await capacityReader.DisposeAsync();
                    await transaction.RollbackAsync(cancellationToken);
                    File.Delete(finalPath);
                    throw new QueueCapacityExceededException(maxMessages, maxQueueBytes);
                }
            }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // New rows start as 'queued' with attempt_count 0 and the given size.
            command.CommandText = "INSERT INTO messages(id,device_id,created_ms,state,attempt_count,smtp_mail_from,smtp_rcpt_to,recipient_count,size_bytes) VALUES($id,$device,$createdMs,'queued',0,$sender,$recipients,$count,$size)";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$device", deviceId);
            command.Parameters.AddWithValue("$createdMs", now.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$sender", sender);
            // Recipients are stored as a JSON string array, or as NULL for the count-only
            // overloads.
            command.Parameters.AddWithValue("$recipients", recipients is null ? DBNull.Value : JsonSerializer.Serialize(recipients));
            command.Parameters.AddWithValue("$count", recipientCount);
            command.Parameters.AddWithValue("$size", size);
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            DurabilityFailpoints.Hit("after_db_commit");
        }
        finally
        {
            // Released in finally so a failed check or insert never leaves the gate held.
            persistenceWriter.Release();
        }
        return new QueuedMessage(id, deviceId, now, size, finalPath, sender, recipientCount, recipients);
    }

    /// <summary>
    /// Wraps the in-memory sequence in SequenceReadStream and takes the count-only path, so
    /// recipients are stored as NULL.
    /// </summary>
    public async Task<QueuedMessage> PersistAsync(string spoolRoot, string deviceId, string sender, int recipientCount, ReadOnlySequence<byte> message, long maxMessageBytes = 31_457_280L, int maxMessages = 10_000, long maxQueueBytes = 5_368_709_120L, CancellationToken cancellationToken = default)
    {
        await using var stream = new SequenceReadStream(message);
        return await PersistAsync(spoolRoot, deviceId, sender, recipientCount, stream, maxMessageBytes, maxMessages, maxQueueBytes, cancellationToken);
    }

    /// <summary>
    /// Returns null for input longer than 65,536 characters, for malformed JSON, for a JSON null
    /// and for an empty array. Entries are not validated here.
    /// </summary>
    private static IReadOnlyList<string>? ParseRecipients(string json)
    {
        if (json.Length > 65_536) return null;
        try
        {
            var values = JsonSerializer.Deserialize<string[]>(json);
            return values is { Length: > 0 } ? values : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts a list only if its count is within range and every entry is a valid mailbox, already
    /// in canonical form and not repeated under ordinal comparison.
    /// </summary>
    private static bool IsCanonicalRecipientSet(IReadOnlyList<string> recipients)
    {
        if (recipients.Count is < 1 or > SetupConfiguration.MaximumRecipients) return false;
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (string recipient in recipients)
            if (!DevicePolicy.IsValidMailbox(recipient)
                || !string.Equals(recipient, DevicePolicy.CanonicalizeMailbox(recipient), StringComparison.Ordinal)
                || !unique.Add(recipient))
                return false;
        return true;
    }

    /// <summary>
    /// Counts only 'queued', 'retry' and 'sending' rows, so dead messages are left out.
    /// </summary>
    public async Task<(long Messages, long Bytes)> GetQueueTotalsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        return await ReadQueueTotalsAsync(connection, includeDead: false, cancellationToken);
    }

    /// <summary>
    /// Matches the capacity rule in PersistAsync: all four states plus accepted temporary files.
    /// When tmp is missing or is a reparse point, only the database totals are returned.
    /// </summary>
    public async Task<(long Messages, long Bytes)> GetSpoolCapacityTotalsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = await OpenConnectionAsync(cancellationToken);
        var (messages, bytes) = await ReadQueueTotalsAsync(connection, includeDead: true, cancellationToken);
        string temporaryDirectory = Path.Combine(Path.GetDirectoryName(databasePath)!, "spool", "tmp");
        if (!Directory.Exists(temporaryDirectory) || IsReparsePoint(temporaryDirectory)) return (messages, bytes);
        foreach (string path in Directory.EnumerateFiles(temporaryDirectory))
            if (TryGetUnownedTemporaryPayloadLength(path, out long length))
            {
                if (messages < long.MaxValue) messages++;
                bytes = bytes > long.MaxValue - length ? long.MaxValue : bytes + length;
            }
        return (messages, bytes);
    }

    private static async Task<(long Messages, long Bytes)> ReadQueueTotalsAsync(SqliteConnection connection, bool includeDead, CancellationToken cancellationToken)
    {
        // The includeDead flag only chooses whether 'dead' joins the state list.
        await using var command = connection.CreateCommand();
        command.CommandText = includeDead
            ? "SELECT size_bytes FROM messages WHERE state IN ('queued','retry','sending','dead')"
            : "SELECT size_bytes FROM messages WHERE state IN ('queued','retry','sending')";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        long messages = 0, bytes = 0;
        while (await reader.ReadAsync(cancellationToken))
        {
            // Both counters saturate at long.MaxValue. ExactNonNegativeInteger reads column 0 with
            // long.MaxValue as its bound.
            messages = messages == long.MaxValue ? long.MaxValue : messages + 1;
            long size = ExactNonNegativeInteger(reader, 0, long.MaxValue, "message size");
            bytes = bytes > long.MaxValue - size ? long.MaxValue : bytes + size;
        }
        return (messages, bytes);
    }
}
