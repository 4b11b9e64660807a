/*
 * Moves failed messages in the SQLite messages table back to the retry state. RetryAsync handles
 * one id in a single transaction. It reads the state and last error, rejects anything ineligible,
 * checks the payload file, then clears the schedule and error columns. RetryAllAsync selects the
 * eligible ids with a SQL filter that matches those same checks, then calls RetryAsync for each
 * one. Each call opens its own connection and transaction.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MimeKit;

namespace EvmeTec.Storage;

public sealed partial class QueueStore
{
    public async Task<bool> RetryAsync(string id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The read and the update share this transaction, so the checks and the state change are
        // committed together.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var read = connection.CreateCommand();
        read.Transaction = transaction;
        read.CommandText = "SELECT state,last_error_code,last_error_class FROM messages WHERE id=$id";
        read.Parameters.AddWithValue("$id", id);
        string? state = null, code = null, errorClass = null;
        await using (var reader = await read.ExecuteReaderAsync(cancellationToken))
        {
            if (await reader.ReadAsync(cancellationToken))
            {
                state = reader.GetString(0);
                code = reader.IsDBNull(1) ? null : reader.GetString(1);
                errorClass = reader.IsDBNull(2) ? null : reader.GetString(2);
            }
        }
        // An unknown id returns false instead of throwing.
        if (state is null)
        {
            await transaction.RollbackAsync(cancellationToken);
            return false;
        }
        if (state is not ("dead" or "retry"))
            throw new InvalidOperationException("Only dead or retry messages may be retried.");
        if (code == "orphan-payload-recovered")
            throw new InvalidOperationException("A recovered orphan payload has no committed envelope metadata and cannot be retried; inspect or delete it.");
        if (state == "dead" && errorClass == "corrupted")
            throw new InvalidOperationException("A quarantined corrupt message cannot be retried without repairing its committed metadata; inspect or explicitly delete it.");
        var payloadPath = PayloadPath(id);
        // A dead message must still have its payload file. A retry-state message goes through
        // EnsureCanonicalPayloadPath with requireFile: false instead of the plain existence check.
        if (state == "dead")
        {
            if (!File.Exists(payloadPath)) throw new FileNotFoundException("Payload is missing and cannot be retried.", payloadPath);
        }
        else
        {
            EnsureCanonicalPayloadPath(payloadPath, id, requireFile: false);
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Nulling next_attempt_ms and the error columns also erases the code and class that the
        // checks above looked at.
        command.CommandText = """
            UPDATE messages SET state='retry', next_attempt_ms=NULL,
                last_error_class=NULL, last_error_code=NULL, last_error_text=NULL
            WHERE id=$id
            """;
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }


    public async Task<int> RetryAllAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // COALESCE is needed because in SQL a NULL compared with <> yields NULL, not true. Without
        // it, messages with no error code or class would be left out. Rows are taken oldest first,
        // and id breaks ties.
        command.CommandText = "SELECT id FROM messages WHERE COALESCE(last_error_code,'') <> 'orphan-payload-recovered' AND (state='retry' OR (state='dead' AND COALESCE(last_error_class,'') <> 'corrupted')) ORDER BY created_ms, id";
        var ids = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) ids.Add(reader.GetString(0));
        var failures = new List<string>();
        // A missing payload surfaces as FileNotFoundException, which is an IOException, so it is
        // collected. InvalidOperationException and cancellation are not caught and end the loop.
        // That covers a message whose state changed after the select. A false return, such as for
        // a row deleted meanwhile, is not counted as a failure.
        foreach (var id in ids) try { await RetryAsync(id, cancellationToken); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { failures.Add($"{id}: {ex.Message}"); }
        // Messages already retried stay committed even when this throws.
        if (failures.Count > 0) throw new InvalidOperationException($"Retry-all could not recover {failures.Count} message(s): {string.Join("; ", failures)}");
        // This counts every selected id, including any whose RetryAsync returned false.
        return ids.Count;
    }
}
