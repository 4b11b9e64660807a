/*
 * Stores outgoing messages in a SQLite `messages` table and moves each one through states.
 * TryEnqueueAsync inserts a row as pending. LeaseOldestPendingAsync marks one as sending under a
 * time-limited lease, and the worker then finishes it with MarkSentAsync, MarkFailedAsync or
 * MarkDeadAsync, or returns it to pending with RequeueForRetryAsync. Every method opens its own
 * connection, and the multi-statement writes share one transaction so their changes commit
 * together. A per-message JSON file sits in a folder beside the database and is handed to
 * DeletePayloadBestEffort after a send commits, while failure responses are reduced before storage
 * and ReadHealthAsync summarises the table.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace EvmeTec.Storage;


/// <summary>
/// Inserted is false when a row with this id already existed, because the insert ignores conflicts;
/// Id echoes the caller's id in both cases.
/// </summary>
public sealed record EnqueueResult(bool Inserted, string Id);

/// <summary>
/// What a worker receives from a lease: the row's addressing and raw-file pointer, plus the owner
/// and expiry it now holds; AttemptCount already includes the attempt just started.
/// </summary>
public sealed record DispatchMessage(
    string Id,
    string FromAddress,
    string RecipientsJson,
    string RawMessagePath,
    string LeaseOwner,
    DateTimeOffset LeaseExpiresAt,
    int AttemptCount);

/// <summary>
/// SQLite-backed durable queue. One writer at a time is enough for this service,
/// so WAL plus a transaction per operation gives crash safety without scale needs.
/// </summary>
public sealed class QueueStore
{
    /// <summary>
    /// Read for DatabasePath in the constructor and for MaxResponseEventBytes when failure
    /// responses are bounded.
    /// </summary>
    private readonly ConfigurationStore _config;
    /// <summary>
    /// A "message-files" folder next to the database file; PayloadPath builds file names inside it.
    /// </summary>
    private readonly string _payloadDirectory;

    public QueueStore(ConfigurationStore config)
    {
        _config = config;
        // DatabasePath must include a directory part, since both folders are derived from it;
        // CreateDirectory does nothing when a folder already exists, so repeated construction does
        // not fail.
        var dbDir = Path.GetDirectoryName(config.DatabasePath)!;
        Directory.CreateDirectory(dbDir);
        _payloadDirectory = Path.Combine(dbDir, "message-files");
        Directory.CreateDirectory(_payloadDirectory);
    }

    /// <summary>
    /// The id is used in the file name unchanged, so id "abc" maps to message-files/abc.json beside
    /// the database; ids must therefore be valid file names.
    /// </summary>
    public string PayloadPath(string id) => Path.Combine(_payloadDirectory, id + ".json");

    /// <summary>
    /// Optional parsed-header fields are stored as SQL NULL rather than empty strings, and a
    /// repeated id neither overwrites the existing row nor raises an error.
    /// </summary>
    public async Task<EnqueueResult> TryEnqueueAsync(
        string id,
        string fromAddress,
        string recipientsJson,
        string submissionPath,
        string rawMessagePath,
        string? fingerprint,
        string? from,
        string? to,
        string? messageIds,
        string? subject,
        int bodyBytes,
        string? parseError,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // INSERT OR IGNORE skips a row that breaks a uniqueness constraint, so
        // ExecuteNonQueryAsync returns 0 instead of throwing, and the rows > 0 check turns that
        // into Inserted=false.
        cmd.CommandText = """
            INSERT OR IGNORE INTO messages(
                id, state, from_address, recipients_json, submission_path, raw_message_path,
                reply_fingerprint, smtp_from, smtp_to, message_ids, subject, body_bytes, email_parse_error, created_at)
            VALUES ($id, 'pending', $from, $rcpt, $sub, $raw, $fp, $smtpFrom, $smtpTo, $messageIds, $subject, $bodyBytes, $parseError, $now);
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$from", fromAddress);
        cmd.Parameters.AddWithValue("$rcpt", recipientsJson);
        cmd.Parameters.AddWithValue("$sub", submissionPath);
        cmd.Parameters.AddWithValue("$raw", rawMessagePath);
        cmd.Parameters.AddWithValue("$fp", (object?)fingerprint ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$smtpFrom", (object?)from ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$smtpTo", (object?)to ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$messageIds", (object?)messageIds ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$subject", (object?)subject ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$bodyBytes", bodyBytes);
        cmd.Parameters.AddWithValue("$parseError", (object?)parseError ?? DBNull.Value);
        // Timestamps in this table are Unix milliseconds, which is the unit the lease, retry and
        // health queries compare against.
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var rows = await cmd.ExecuteNonQueryAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return new EnqueueResult(rows > 0, id);
    }

    /// <summary>
    /// Atomically leases the oldest pending message, or one whose lease expired while it was
    /// sending. Returning <c>null</c> means the queue is empty.
    /// The raw RFC822 message stays on disk; only the pointer and lease are stored.
    /// </summary>
    public async Task<DispatchMessage?> LeaseOldestPendingAsync(
        string leaseOwner, TimeSpan leaseDuration, CancellationToken cancellationToken = default)
    {
        // Taken once, so the eligibility filter, the new lease expiry and last_attempt_at all use
        // the same instant.
        var now = DateTimeOffset.UtcNow;
        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);

        string? id;
        await using (var sel = conn.CreateCommand())
        {
            sel.Transaction = tx;
            // A row can be leased only when it is pending, or sending under a lease whose worker
            // never recorded a result, its retry time has passed or was never set, and it holds
            // no unexpired lease. Rows are taken oldest first, and seq breaks ties between rows
            // created in the same millisecond.
            sel.CommandText = """
                SELECT id FROM messages
                WHERE state IN ('pending','sending')
                  AND (next_attempt_at IS NULL OR next_attempt_at <= $now)
                  AND (lease_expires_at IS NULL OR lease_expires_at <= $now)
                ORDER BY created_at ASC, seq ASC
                LIMIT 1;
                """;
            sel.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
            // When no row matches, the scalar result is null and the as-cast keeps it null, which
            // signals an empty queue.
            id = await sel.ExecuteScalarAsync(cancellationToken) as string;
        }

        if (id is null)
        {
            // Rolling back ends the transaction without writes when nothing is eligible.
            await tx.RollbackAsync(cancellationToken);
            return null;
        }

        // Example: with now at 10:00:00.000 and a five-minute leaseDuration, lease_expires_at
        // becomes 10:05:00.000 in milliseconds; the select skips the row until then, and after
        // that another caller can take it.
        var leaseExpires = now.Add(leaseDuration);
        await using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            // The update runs in the same transaction as the select, so the state change, lease
            // and attempt increment commit together or not at all; attempt_count rises on every
            // lease, including a re-lease of a sending row whose lease expired.
            upd.CommandText = """
                UPDATE messages SET state='sending', lease_owner=$owner, lease_expires_at=$expires,
                                    last_attempt_at=$now, attempt_count=attempt_count+1
                WHERE id=$id;
                """;
            upd.Parameters.AddWithValue("$owner", leaseOwner);
            upd.Parameters.AddWithValue("$expires", leaseExpires.ToUnixTimeMilliseconds());
            upd.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
            upd.Parameters.AddWithValue("$id", id);
            await upd.ExecuteNonQueryAsync(cancellationToken);
        }

        // The row is read back inside the transaction after the update, so AttemptCount already
        // includes the increment just made.
        MessageRow row;
        await using (var get = conn.CreateCommand())
        {
            get.Transaction = tx;
            get.CommandText = "SELECT * FROM messages WHERE id=$id;";
            get.Parameters.AddWithValue("$id", id);
            await using var reader = await get.ExecuteReaderAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            row = Map(reader);
        }

        await tx.CommitAsync(cancellationToken);

        // The owner and expiry come from the local values written above rather than from the
        // re-read row.
        return new DispatchMessage(
            row.Id, row.FromAddress, row.RecipientsJson, row.RawMessagePath,
            leaseOwner, leaseExpires,
            row.AttemptCount);
    }

    /// <summary>
    /// A single UPDATE with no explicit transaction; an unknown id changes no rows and raises no
    /// error, and the two flags are stored as 1 or 0.
    /// </summary>
    public async Task RecordSubmissionMetadataAsync(
        string id,
        string? clientHost,
        string? clientIp,
        bool tlsUsed,
        bool authenticated,
        string? overrideContext,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE messages SET client_host=$host, client_ip=$ip, tls_used=$tls,
                                authenticated=$auth, override_context=$ctx
            WHERE id=$id;
            """;
        cmd.Parameters.AddWithValue("$host", (object?)clientHost ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ip", (object?)clientIp ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$tls", tlsUsed ? 1 : 0);
        cmd.Parameters.AddWithValue("$auth", authenticated ? 1 : 0);
        cmd.Parameters.AddWithValue("$ctx", (object?)overrideContext ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves a row to sent, clears its lease and stores the whole provider response array;
    /// response_truncated is always written as 0 here, and the event count is the array's element
    /// count.
    /// </summary>
    public async Task MarkSentAsync(
        string id, string providerMessageId, JsonArray providerResponse, int responseBytes,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);

        await using (var upd = conn.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = """
                UPDATE messages SET state='sent', provider_message_id=$pmid, response_events_json=$resp,
                                    response_event_count=$count, response_bytes_total=$bytes,
                                    response_truncated=0, completed_at=$now,
                                    lease_owner=NULL, lease_expires_at=NULL
                WHERE id=$id;
                """;
            upd.Parameters.AddWithValue("$pmid", providerMessageId);
            upd.Parameters.AddWithValue("$resp", providerResponse.ToJsonString());
            upd.Parameters.AddWithValue("$count", providerResponse.Count);
            upd.Parameters.AddWithValue("$bytes", responseBytes);
            upd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            upd.Parameters.AddWithValue("$id", id);
            await upd.ExecuteNonQueryAsync(cancellationToken);
        }

        // Audit event, written in the same transaction as the state transition.
        await using (var audit = conn.CreateCommand())
        {
            audit.Transaction = tx;
            // The sequence number is the next free one for this message: 1 for its first audit
            // row, or 3 when rows 1 and 2 already exist.
            audit.CommandText = """
                INSERT INTO delivery_audit(message_id, sequence, type, occurred_at, detail_json)
                SELECT $id, (SELECT COALESCE(MAX(sequence), 0) + 1 FROM delivery_audit WHERE message_id=$id),
                       'provider_sent', $now, $detail;
                """;
            audit.Parameters.AddWithValue("$id", id);
            audit.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            audit.Parameters.AddWithValue("$detail", new JsonObject { ["providerMessageId"] = providerMessageId }.ToJsonString());
            await audit.ExecuteNonQueryAsync(cancellationToken);
        }

        await tx.CommitAsync(cancellationToken);
        // Deletion happens only after the commit, so if the commit throws, the payload file stays
        // in place.
        DeletePayloadBestEffort(PayloadPath(id));
    }

    /// <summary>
    /// Moves a row to failed by id alone, whatever its current state. The row leaves the states
    /// that the lease query selects, so it is not leased again.
    /// </summary>
    public async Task MarkFailedAsync(
        string id,
        MicrosoftGraphDeliveryClassifier.Decision decision,
        int? statusCode,
        JsonObject? responseBody,
        string responseBodySanitized,
        string? graphRequestId,
        string? graphClientRequestId,
        DateTimeOffset? retryAfter,
        CancellationToken cancellationToken = default)
    {
        // Selected fields are removed first; the result is stored when no structured error is
        // found and is always what gets measured for size.
        var sanitizedJson = SanitizeJson(responseBodySanitized);
        // When the body has an "error" object, a one-element array is built with its code, its
        // message without line breaks and a reduced innerError; otherwise the array is empty.
        JsonArray events = responseBody?["error"] is JsonObject err
            ? new JsonArray(new JsonObject
            {
                ["code"] = err["code"] is JsonValue cv ? cv.ToString() : null,
                ["message"] = SanitizeText(err["message"]?.ToString()),
                ["innerError"] = SanitizeInnerError(err["innerError"] as JsonObject)
            })
            : new JsonArray();
        // The size and truncation flag describe the sanitized text, even when the events array is
        // what gets stored.
        var (byteCount, truncated) = ResponsePreview.Bound(sanitizedJson, _config.MaxResponseEventBytes);

        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE messages SET state='failed', response_events_json=$events, response_event_count=$count,
                                response_bytes_total=$bytes, response_truncated=$trunc,
                                http_status=$status, graph_request_id=$gid, graph_client_request_id=$cid,
                                failure_class=$class, retry_after=$retryAt, lease_owner=NULL, lease_expires_at=NULL
            WHERE id=$id;
            """;
        // The structured events win when present; otherwise the sanitized raw text is stored and
        // the count is 0.
        cmd.Parameters.AddWithValue("$events", events.Count > 0 ? events.ToJsonString() : sanitizedJson);
        cmd.Parameters.AddWithValue("$count", events.Count);
        cmd.Parameters.AddWithValue("$bytes", byteCount);
        cmd.Parameters.AddWithValue("$trunc", truncated ? 1 : 0);
        cmd.Parameters.AddWithValue("$status", (object?)statusCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$gid", (object?)graphRequestId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$cid", (object?)graphClientRequestId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$class", decision.Classification.ToString());
        // retry_after is recorded in milliseconds or as NULL; the lease query reads
        // next_attempt_at instead, so this value does not schedule anything on its own.
        cmd.Parameters.AddWithValue("$retryAt", retryAfter is { } r ? (object)r.ToUnixTimeMilliseconds() : DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Only a row still in sending is returned to pending, so a row already marked sent, failed or
    /// dead is left untouched. Example: with retryAfter 30 seconds ahead, next_attempt_at holds
    /// that time and the lease query skips the row until it passes.
    /// </summary>
    public async Task RequeueForRetryAsync(string id, DateTimeOffset retryAfter, CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE messages SET state='pending', next_attempt_at=$nextAt, lease_owner=NULL,
                                lease_expires_at=NULL, failure_class='transient'
            WHERE id=$id AND state='sending';
            """;
        cmd.Parameters.AddWithValue("$nextAt", retryAfter.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Moves a row to dead, stores the same reduced response as MarkFailedAsync and, unlike that
    /// method, also sets completed_at.
    /// </summary>
    public async Task MarkDeadAsync(
        string id,
        MicrosoftGraphDeliveryClassifier.Decision decision,
        int? statusCode,
        JsonObject? responseBody,
        string responseBodySanitized,
        string? graphRequestId,
        string? claimToken = null,
        CancellationToken cancellationToken = default)
    {
        const string conditional = "";
        _ = claimToken;

        var sanitizedJson = SanitizeJson(responseBodySanitized);
        JsonArray events = responseBody?["error"] is JsonObject err
            ? new JsonArray(new JsonObject
            {
                ["code"] = err["code"] is JsonValue cv ? cv.ToString() : null,
                ["message"] = SanitizeText(err["message"]?.ToString()),
                ["innerError"] = SanitizeInnerError(err["innerError"] as JsonObject)
            })
            : new JsonArray();
        var (byteCount, truncated) = ResponsePreview.Bound(sanitizedJson, _config.MaxResponseEventBytes);

        await using var conn = await OpenConnectionAsync(cancellationToken);
        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $$"""
            UPDATE messages SET state='dead', response_events_json=$events, response_event_count=$count,
                                response_bytes_total=$bytes, response_truncated=$trunc,
                                http_status=$status, graph_request_id=$gid, failure_class=$class,
                                completed_at=$now, lease_owner=NULL, lease_expires_at=NULL
            WHERE id=$id {{conditional}}
            """;
        cmd.Parameters.AddWithValue("$events", events.Count > 0 ? events.ToJsonString() : sanitizedJson);
        cmd.Parameters.AddWithValue("$count", events.Count);
        cmd.Parameters.AddWithValue("$bytes", byteCount);
        cmd.Parameters.AddWithValue("$trunc", truncated ? 1 : 0);
        cmd.Parameters.AddWithValue("$status", (object?)statusCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$gid", (object?)graphRequestId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$class", decision.Classification.ToString());
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$owner", (object?)claimToken ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(cancellationToken);

        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Three separate queries run on one connection; Counts is keyed by the state string, so a
    /// state with no rows is absent instead of zero.
    /// </summary>
    public async Task<QueueHealth> ReadHealthAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenConnectionAsync(cancellationToken);
        var result = new QueueHealth();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT state, COUNT(*) FROM messages GROUP BY state;";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Each GROUP BY row gives one state and its count, for example "pending" with 4.
                result.Counts[reader.GetString(0)] = reader.GetInt64(1);
            }
        }

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT MIN(created_at) FROM messages WHERE state IN ('pending','sending');";
            // MIN over no matching rows gives NULL, which fails the long pattern, so
            // OldestPendingAt and its age stay unset.
            if (await cmd.ExecuteScalarAsync(cancellationToken) is long oldest)
            {
                result.OldestPendingAt = DateTimeOffset.FromUnixTimeMilliseconds(oldest);
                // Age is measured against a fresh UtcNow, so with the oldest row created 90
                // seconds earlier this gives about 90.
                result.OldestPendingAgeSeconds = (DateTimeOffset.UtcNow - result.OldestPendingAt.Value).TotalSeconds;
            }
        }

        await using (var cmd = conn.CreateCommand())
        {
            // Only pending rows that have a retry time count, which in this code means those sent
            // back by RequeueForRetryAsync.
            cmd.CommandText = "SELECT MIN(next_attempt_at) FROM messages WHERE state='pending' AND next_attempt_at IS NOT NULL;";
            if (await cmd.ExecuteScalarAsync(cancellationToken) is long next)
            {
                result.NextAttemptAt = DateTimeOffset.FromUnixTimeMilliseconds(next);
            }
        }
        return result;
    }

    // --- mapping and helpers -------------------------------------------------

    private static MessageRow Map(IDataRecord r)
    {
        // Columns are looked up by name, so the column order of SELECT * does not matter;
        // GetString and GetInt32 throw on NULL, and the insert always supplies the five text
        // columns read here.
        return new MessageRow(
            r.GetString(r.GetOrdinal("id")),
            r.GetString(r.GetOrdinal("state")),
            r.GetString(r.GetOrdinal("from_address")),
            r.GetString(r.GetOrdinal("recipients_json")),
            r.GetString(r.GetOrdinal("raw_message_path")),
            r.GetInt32(r.GetOrdinal("attempt_count")));
    }

    /// <summary>
    /// A narrow view of one row: only the columns the lease result needs, plus State.
    /// </summary>
    private sealed record MessageRow(
        string Id, string State, string FromAddress, string RecipientsJson,
        string RawMessagePath, int AttemptCount);

    /// <summary>
    /// Null or empty input becomes an empty string, and CR and LF are removed rather than replaced
    /// with spaces, so "Bad\r\nrequest" becomes "Badrequest".
    /// </summary>
    private static string SanitizeText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return text.Replace("\r", string.Empty).Replace("\n", string.Empty);
    }

    /// <summary>
    /// Builds a new object holding only four keys, each as the string form of a scalar value; a
    /// missing key or an object or array value becomes null, and every other key is dropped.
    /// </summary>
    private static JsonObject? SanitizeInnerError(JsonObject? inner)
    {
        if (inner is null)
        {
            return null;
        }

        var clone = new JsonObject
        {
            ["code"] = inner["code"] is JsonValue cv ? cv.ToString() : null,
            ["date"] = inner["date"] is JsonValue dv ? dv.ToString() : null,
            ["request-id"] = inner["request-id"] is JsonValue rv ? rv.ToString() : null,
            ["client-request-id"] = inner["client-request-id"] is JsonValue cr ? cr.ToString() : null
        };
        return clone;
    }

    /// <summary>
    /// Blank text, text that does not parse as JSON and JSON that is not an object come back
    /// unchanged. For an object, three keys are removed and the rest is serialized again, so
    /// {"code":"x","requestUrl":"u"} becomes {"code":"x"}.
    /// </summary>
    private static string SanitizeJson(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        try
        {
            var node = JsonNode.Parse(raw);
            if (node is not JsonObject obj)
            {
                return raw;
            }

            // Drop any field Graph might echo that we do not want to keep.
            foreach (var key in new[] { "requestUrl", "recipient", "recipients" })
            {
                obj.Remove(key);
            }

            return node.ToJsonString();
        }
        catch (JsonException)
        {
            return raw;
        }
    }
}
