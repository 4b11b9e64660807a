/*
 * Exercises QueueStore directly against a fresh SQLite database in a per-instance temp directory,
 * with the spool beside it. Each test gets a new class instance, so the constructor's initialized
 * store and the directory removed in Dispose are not shared between tests. PersistAsync fills in a
 * fixed device, sender and recipient. Sql edits rows over its own unpooled connection to fake
 * states, clock values and corruption that the store's API would not produce. The tests follow a
 * message from persistence through claim, failure, retry and deletion, then cover capacity limits,
 * quarantine, restart reconciliation, paging, devices, integrity checks and schema-version
 * refusal.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using EvmeTec.Policy;
using EvmeTec.Storage;

namespace EvmeTec.Tests;

/// <summary>The durable queue store as the service, the CLI routes and the harness use it.</summary>
public sealed class QueueStoreTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps each test's database and spool apart from every other test's.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "evmetec-queue-" + Guid.NewGuid().ToString("N"));
    private string Database => Path.Combine(root, "state.db");
    private string Spool => Path.Combine(root, "spool");
    private readonly QueueStore store;

    public QueueStoreTests()
    {
        store = new QueueStore(Path.Combine(root, "state.db"), readOnly: false);
        // Blocks on initialization because a constructor cannot await, so every test starts with
        // the schema already in place.
        store.InitializeAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Pooled connections can keep state.db open, which would make the recursive delete fail; a
        // remaining IOException is swallowed, but no other exception type is.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Defaults are a 10,000-message and 5,368,709,120-byte (5 GiB) queue limit, with 31,457,280
    /// bytes (30 MiB) passed before them. The body is ASCII, so its byte count equals its character
    /// count.
    /// </summary>
    private Task<QueuedMessage> PersistAsync(string body = "Subject: test\r\n\r\nbody\r\n", int maxMessages = 10_000, long maxBytes = 5_368_709_120L) =>
        store.PersistAsync(Spool, "scanner", "scanner@example.com", ["ops@example.com"],
            new MemoryStream(Encoding.ASCII.GetBytes(body)), 31_457_280L, maxMessages, maxBytes);

    /// <summary>Runs SQL on the database as another process would, outside the store.</summary>
    private void Sql(string sql, params (string Name, object Value)[] values)
    {
        // Unpooled, so each call opens, auto-commits and closes, and the store's next read sees
        // the change.
        using var connection = new SqliteConnection($"Data Source={Database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameter names include their $ prefix, matching the placeholders in the SQL text.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task PersistKeepsTheCanonicalPayloadAndAClaimTakesTheMessageOnce()
    {
        var message = await PersistAsync();
        Assert.True(File.Exists(message.PayloadPath));
        // Committed payloads live under spool/root, named by message id with an .eml extension.
        Assert.Equal(Path.Combine(Spool, "root", message.Id + ".eml"), message.PayloadPath);
        Assert.Equal("queued", (await store.GetQueueAsync(message.Id))!.State);

        var claim = await store.ClaimNextAsync();
        Assert.NotNull(claim);
        // A first claim counts as attempt 1 and moves the row from queued to sending.
        Assert.Equal(1, claim.Attempt);
        Assert.Equal(message.Id, claim.Message.Id);
        Assert.Equal(message.SizeBytes, claim.Message.SizeBytes);
        Assert.Equal(new[] { "ops@example.com" }, claim.Message.Recipients!);
        Assert.Equal("sending", (await store.GetQueueAsync(message.Id))!.State);
        // The only message is already sending, so a second claim returns null instead of handing
        // it out twice.
        Assert.Null(await store.ClaimNextAsync());
    }

    [Fact]
    public async Task FailuresRetriesAndDeletionFollowTheMessageState()
    {
        // Three messages: one to fail transiently, one to fail permanently and one left queued.
        var retried = await PersistAsync();
        var dead = await PersistAsync();
        var queued = await PersistAsync();
        // Creation times fixed apart, so the claim order does not hang on the clock.
        foreach (var (message, created) in new[] { (retried, 1L), (dead, 2L), (queued, 3L) })
            Sql("UPDATE messages SET created_ms=$created WHERE id=$id", ("$created", created), ("$id", message.Id));
        // Five minutes ahead, so the first failed message stays ineligible for the plain claims
        // that follow.
        var retryAt = DateTimeOffset.UtcNow.AddMinutes(5);

        await store.ClaimNextAsync();
        await store.MarkFailedAsync(retried.Id, permanent: false, "transient", "throttled", "429 from Graph", retryAt);
        var entry = (await store.GetQueueAsync(retried.Id))!;
        Assert.Equal(("retry", "throttled"), (entry.State, entry.LastErrorCode));
        // Compared in Unix milliseconds, the unit the row keeps, so sub-millisecond ticks in
        // retryAt do not break the equality.
        Assert.Equal(retryAt.ToUnixTimeMilliseconds(), entry.NextAttemptAt!.Value.ToUnixTimeMilliseconds());

        // The retry waits for its time, so the next claim is the second message.
        Assert.Equal(dead.Id, (await store.ClaimNextAsync())!.Message.Id);
        await store.MarkFailedAsync(dead.Id, permanent: true, "permanent", "rejected", "550 from Graph", null);
        Assert.Equal("dead", (await store.GetQueueAsync(dead.Id))!.State);
        // A second failure report for a message that is already dead is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.MarkFailedAsync(dead.Id, true, null, null, null, null));
        Assert.Equal(1, await store.CountByStateAsync("dead"));
        var health = await store.GetQueueHealthAsync();
        Assert.Equal((retried.Id, "throttled"), (health.RepresentativeMessageFailure!.MessageId, health.RepresentativeMessageFailure.ErrorCode));
        // Of the three rows, health counts two, and the oldest creation time of 1 ms comes from
        // the transiently failed row.
        Assert.Equal((2L, 1L), (health.Messages, health.OldestCreatedAt!.Value.ToUnixTimeMilliseconds()));

        // The claim is made as of the given time; one second past retryAt the retry is due, and
        // its attempt count rises to 2.
        var later = await store.TryClaimAsync(retryAt.AddSeconds(1), CancellationToken.None);
        Assert.Equal((retried.Id, 2), (later!.Message.Id, later.Attempt));
        // A non-permanent failure keeps this message a retry candidate; with the dead one, that
        // makes the two that retry-all counts below.
        await store.MarkFailedAsync(retried.Id, permanent: false, null, null, null, null);

        // Retry puts a dead message back at once; retry-all takes every retry and dead candidate.
        Assert.True(await store.RetryAsync(dead.Id, CancellationToken.None));
        entry = (await store.GetQueueAsync(dead.Id))!;
        // Retrying clears both the error code and the next-attempt time, so the message is due
        // immediately.
        Assert.Equal(("retry", null, null), (entry.State, entry.LastErrorCode, entry.NextAttemptAt));
        // An unknown id gives false, while a known message in a state that cannot be retried
        // throws.
        Assert.False(await store.RetryAsync(Guid.NewGuid().ToString("D"), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RetryAsync(queued.Id, CancellationToken.None));
        Assert.Equal(2, await store.RetryAllAsync(CancellationToken.None));

        // Only a final message may be deleted, and its payload goes with it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.DeleteFinalMessageAsync(queued.Id));
        Assert.True(File.Exists(queued.PayloadPath));
        // Whichever message is claimed is then failed permanently, which makes it final and so
        // deletable.
        var claimed = (await store.ClaimNextAsync())!;
        await store.MarkFailedAsync(claimed.Message.Id, true, null, null, null, null);
        Assert.True(await store.DeleteFinalMessageAsync(claimed.Message.Id));
        Assert.False(File.Exists(claimed.Message.PayloadPath));
        // Deleting the same id again finds no row and returns false.
        Assert.False(await store.DeleteFinalMessageAsync(claimed.Message.Id));
    }

    /// <summary>
    /// Each case persists one 20-byte message, then tries a second 20-byte one. Only the case with
    /// a two-message limit, a byte limit above 40 and no tmp leftover admits it. A one-message
    /// limit refuses it, and so does a 30-byte limit (20 + 20 = 40). In the leftover case, the tmp
    /// file counts as a second message and fills the two-message limit.
    /// </summary>
    [Theory]
    [InlineData(2, 1_000_000L, false)]
    [InlineData(1, 1_000_000L, false)]
    [InlineData(2, 30L, false)]
    [InlineData(2, 1_000_000L, true)]
    public async Task QueueLimitsCountMessagesBytesAndTemporaryPayloads(int maxMessages, long maxBytes, bool temporaryLeftover)
    {
        await PersistAsync(new string('x', 20));
        if (temporaryLeftover)
        {
            Directory.CreateDirectory(Path.Combine(Spool, "tmp"));
            await File.WriteAllTextAsync(Path.Combine(Spool, "tmp", Guid.NewGuid().ToString("D") + ".eml"), "partial");
            // Capacity totals include the tmp file: two files and 20 + 7 = 27 bytes.
            Assert.Equal((2L, 27L), await store.GetSpoolCapacityTotalsAsync());
        }
        // The expected outcome is derived from the inline data rather than stated in each case.
        var admitted = maxMessages == 2 && maxBytes > 40 && !temporaryLeftover;
        if (admitted)
        {
            await PersistAsync(new string('y', 20), maxMessages, maxBytes);
            // Queue totals count committed rows only: two messages and 40 bytes.
            Assert.Equal((2L, 40L), await store.GetQueueTotalsAsync());
            return;
        }
        await Assert.ThrowsAsync<QueueCapacityExceededException>(() => PersistAsync(new string('y', 20), maxMessages, maxBytes));
        // The refused payload does not stay behind in the spool.
        Assert.Single(Directory.GetFiles(Path.Combine(Spool, "root")));
        // The refused persist left the totals at the first message alone.
        Assert.Equal((1L, 20L), await store.GetQueueTotalsAsync());
    }

    /// <summary>
    /// Each fault makes a queued row untrustworthy: its payload is gone, the payload is longer than
    /// the recorded size, or the next-attempt value is text or negative.
    /// </summary>
    [Theory]
    [InlineData("missing", "missing-spool-payload")]
    [InlineData("size", "payload-size-mismatch")]
    [InlineData("retry-text", "invalid-retry-at")]
    [InlineData("retry-negative", "invalid-retry-at")]
    public async Task ClaimQuarantinesARecordTheStoreCannotTrust(string fault, string code)
    {
        var message = await PersistAsync();
        if (fault == "missing") File.Delete(message.PayloadPath);
        if (fault == "size") await File.AppendAllTextAsync(message.PayloadPath, "tampered");
        if (fault == "retry-text") Sql("UPDATE messages SET next_attempt_ms=$value", ("$value", "soon"));
        if (fault == "retry-negative") Sql("UPDATE messages SET next_attempt_ms=$value", ("$value", -1L));

        // The claim returns nothing; instead it marks the row dead with error class corrupted and
        // the fault's code.
        Assert.Null(await store.ClaimNextAsync());
        var entry = (await store.GetQueueAsync(message.Id))!;
        Assert.Equal(("dead", "corrupted", code), (entry.State, entry.LastErrorClass, entry.LastErrorCode));
        // Once dead, the row is not offered again, and a manual retry of a corrupted message is
        // refused.
        Assert.Null(await store.ClaimNextAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RetryAsync(message.Id, CancellationToken.None));
    }

    [Fact]
    public async Task ReconcileReleasesClaimsRecordsOrphansAndClearsTemporaryPayloads()
    {
        var claimed = await PersistAsync();
        // Left in sending, as an interrupted delivery would leave it.
        await store.ClaimNextAsync();
        var orphanId = Guid.NewGuid().ToString("D");
        // A payload in spool/root with no row behind it.
        var orphan = Path.Combine(Spool, "root", orphanId + ".eml");
        await File.WriteAllTextAsync(orphan, "committed without a row");
        var temporary = Path.Combine(Spool, "tmp", Guid.NewGuid().ToString("D") + ".eml");
        await File.WriteAllTextAsync(temporary, "never committed");

        // A second store on the same file stands for a service restart.
        var restarted = new QueueStore(Database, readOnly: false);
        await restarted.InitializeAsync();
        await restarted.ReconcileAsync(Spool);

        // Reconciliation releases the abandoned sending claim as retry, and it is claimable
        // immediately.
        Assert.Equal("retry", (await restarted.GetQueueAsync(claimed.Id))!.State);
        Assert.Equal(claimed.Id, (await restarted.ClaimNextAsync())!.Message.Id);
        var recovered = (await restarted.GetQueueAsync(orphanId))!;
        // The orphan becomes a dead row sized from its file: "committed without a row" is 23 ASCII
        // bytes.
        Assert.Equal(("dead", "orphan-payload-recovered", 23L), (recovered.State, recovered.LastErrorCode, recovered.SizeBytes));
        Assert.True(File.Exists(orphan));
        Assert.False(File.Exists(temporary));
        // Recovered orphans can be deleted but not retried, whether one at a time or all together.
        await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.RetryAsync(orphanId, CancellationToken.None));
        Assert.Equal(0, await restarted.RetryAllAsync(CancellationToken.None));
        // Retry-all skips an orphan in retry state as well, instead of failing the run on it.
        Sql("UPDATE messages SET state='retry' WHERE id=$id", ("$id", orphanId));
        Assert.Equal(0, await restarted.RetryAllAsync(CancellationToken.None));
        Sql("UPDATE messages SET state='dead' WHERE id=$id", ("$id", orphanId));

        // A second reconciliation finds nothing new.
        await restarted.ReconcileAsync(Spool);
        // Still one dead row, so reconciling again did not record the known orphan twice.
        Assert.Equal(1, await restarted.CountByStateAsync("dead"));
        // Deleting the orphan row removes its payload file as well.
        Assert.True(await restarted.DeleteFinalMessageAsync(orphanId));
        Assert.False(File.Exists(orphan));
    }

    [Fact]
    public async Task QueuePagesFollowTheCursorAndTheStateFilter()
    {
        // 130 rows, several sharing one creation time so the id breaks the tie.
        for (var i = 0; i < 130; i++)
            Sql("INSERT INTO messages(id,device_id,created_ms,state,smtp_mail_from,recipient_count,size_bytes) VALUES($id,'scanner',$created,$state,'scanner@example.com',1,10)",
                ("$id", Guid.NewGuid().ToString("D")), ("$created", 1_700_000_000_000L + i / 4), ("$state", i % 10 == 0 ? "dead" : "queued"));

        var first = await store.ListQueuePageAsync(-1, "", CancellationToken.None);
        // A page holds at most 100 rows.
        Assert.Equal(100, first.Count);
        var last = first[^1];
        // The cursor is the last row's creation time and id; the next page starts after that pair,
        // so the remaining 30 rows each appear once.
        var second = await store.ListQueuePageAsync(last.CreatedAt.ToUnixTimeMilliseconds(), last.Id, CancellationToken.None);
        Assert.Equal(30, second.Count);
        var all = first.Concat(second).ToArray();
        Assert.Equal(130, all.Select(entry => entry.Id).Distinct().Count());
        // Rows are ordered by creation time, then by ordinal id, the tie-break that makes the
        // cursor exact.
        Assert.Equal(all.OrderBy(entry => entry.CreatedAt).ThenBy(entry => entry.Id, StringComparer.Ordinal), all);

        var dead = await store.ListQueuePageAsync(-1, "", CancellationToken.None, "dead");
        Assert.Equal(13, dead.Count);
        Assert.All(dead, entry => Assert.Equal("dead", entry.State));
        // Filtering on sent is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.ListQueuePageAsync(-1, "", CancellationToken.None, "sent"));
    }

    [Fact]
    public async Task DevicesAreAddedListedDisabledAndRemovedWithTheirFailedAuthentications()
    {
        foreach (var name in new[] { "printer", "scanner" })
            await store.AddDeviceAsync(new DeviceRule(name + "-id", name, "10.0.0.0/24", name + "@example.com",
                SenderMode.Strict, RecipientPolicy.ListedOnly, new HashSet<string>(["ops@example.com", "example.org"]))
            { Username = name, PasswordHash = "hash", AuthMode = DeviceAuthMode.UsernamePassword, TlsMode = DeviceTlsMode.Required });

        var devices = await store.ListDevicesAsync();
        // Both devices are listed, printer before scanner.
        Assert.Equal(new[] { "printer-id", "scanner-id" }, devices.Select(device => device.Id));
        var scanner = devices[1];
        Assert.Equal(("scanner", "hash", DeviceAuthMode.UsernamePassword, DeviceTlsMode.Required, true),
            (scanner.Username, scanner.PasswordHash, scanner.AuthMode, scanner.TlsMode, scanner.Enabled));
        // The recipient set round-trips with both the mailbox and the bare domain.
        Assert.True(scanner.RecipientValues.SetEquals(["ops@example.com", "example.org"]));
        // The page call takes the last id seen and returns the devices after it.
        Assert.Equal(new[] { "scanner-id" }, (await store.ListDevicePageAsync("printer-id")).Select(device => device.Id));

        await store.RecordAuthenticationFailureAsync("scanner-id");
        await store.RecordAuthenticationFailureAsync("scanner-id");
        await store.RecordAuthenticationFailureAsync("printer-id");
        var failures = await store.GetFailedAuthenticationsAsync();
        // Failures are counted per device id.
        Assert.Equal(2, failures.Single(failure => failure.DeviceId == "scanner-id").Count);
        Assert.Equal(1, failures.Single(failure => failure.DeviceId == "printer-id").Count);

        // Disable and remove resolve a device by its name as well as its id.
        Assert.True(await store.SetDeviceEnabledAsync("Scanner", false));
        Assert.False((await store.ListDevicesAsync()).Single(device => device.Id == "scanner-id").Enabled);
        Assert.True(await store.RemoveDeviceAsync("scanner-id"));
        // A second removal finds nothing and returns false.
        Assert.False(await store.RemoveDeviceAsync("scanner-id"));
        Assert.Equal(new[] { "printer-id" }, (await store.ListDevicesAsync()).Select(device => device.Id));
        // Removing a device also drops its failed-authentication count.
        Assert.Equal(new[] { "printer-id" }, (await store.GetFailedAuthenticationsAsync()).Select(failure => failure.DeviceId));
    }

    /// <summary>
    /// Each update breaks one rule: an unknown state, a non-integer size, a negative creation time,
    /// an upper-case id, or a fractional next-attempt time.
    /// </summary>
    [Theory]
    [InlineData("UPDATE messages SET state='sent'")]
    [InlineData("UPDATE messages SET size_bytes='large'")]
    [InlineData("UPDATE messages SET created_ms=-5")]
    [InlineData("UPDATE messages SET id=upper(id)")]
    [InlineData("UPDATE messages SET next_attempt_ms=1.5")]
    public async Task SemanticIntegrityRefusesRowsThatBreakTheStoreInvariants(string corruption)
    {
        await PersistAsync();
        var reader = new QueueStore(Database, readOnly: true);
        // The read-only store first accepts the valid row, so the failure after the update comes
        // from that change alone.
        await reader.ValidateSemanticIntegrityAsync();
        Sql(corruption);
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.ValidateSemanticIntegrityAsync());
    }

    // The service's start refuses it; the installer preflight's own check is tested through the program.
    [Fact]
    public async Task DatabaseStampedNewerThanTheBuildIsRefused()
    {
        // The stamp is one past the build's version; initializing a writable store must refuse it
        // and report the version it found.
        Sql($"PRAGMA user_version={QueueSchema.SchemaVersion + 1}");
        var error = await Assert.ThrowsAsync<SchemaVersionException>(() => new QueueStore(Database, readOnly: false).InitializeAsync());
        Assert.Equal(QueueSchema.SchemaVersion + 1, error.FoundVersion);
    }
}
