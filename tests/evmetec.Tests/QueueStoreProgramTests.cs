using Microsoft.Data.Sqlite;
using EvmeTec.Storage;

namespace EvmeTec.Tests;

/// <summary>The store through the built program: the installer preflight and the crash harness.</summary>
public sealed class QueueStoreProgramTests(Installation installation) : IClassFixture<Installation>
{
    /// <summary>
    /// Extra environment passed to both harness runs, alongside their command-line arguments.
    /// </summary>
    private static readonly Dictionary<string, string> CrashTest = new() { ["EVMETEC_CRASH_TEST"] = "1" };

    [Fact]
    public void PreflightPassesAFreshInstallAndRefusesANewerDatabase()
    {
        var database = Path.Combine(installation.DataRoot, "state.db");
        var fresh = installation.Run(["__preflight-storage"]);
        Assert.Equal((0, ""), (fresh.Code, fresh.Err));
        Assert.False(File.Exists(database));

        // Pooling=False releases the file when the using block ends, before the next program run
        // reads the stamp and before the file is deleted.
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var stamp = connection.CreateCommand();
            // If SchemaVersion were 3, this writes user_version=4, and the refusal text must then
            // name schema version 4.
            stamp.CommandText = $"PRAGMA user_version={QueueSchema.SchemaVersion + 1}";
            stamp.ExecuteNonQuery();
        }
        var newer = installation.Run(["__preflight-storage"]);
        Assert.Equal(1, newer.Code);
        Assert.Contains("Storage preflight refused", newer.Err);
        Assert.Contains($"schema version {QueueSchema.SchemaVersion + 1}", newer.Err);
        // Removed so the other tests sharing this Installation fixture do not find a database
        // stamped too new.
        File.Delete(database);
    }

    [Fact]
    public void HarnessWriteConnectionsAreWalWithSynchronousFull()
    {
        var root = Path.Combine(installation.Root, "pragmas");
        var run = installation.Run(["__crash-harness", "write-pragmas", root, "none"], environment: CrashTest);
        Assert.Equal(0, run.Code);
        Assert.Contains("{\"synchronous\":2,\"journal\":\"wal\"}", run.Out);
    }

    [Fact]
    public async Task CrashAfterPayloadFsyncLeavesNothingBehindAfterReconciliation()
    {
        var root = Path.Combine(installation.Root, "crash");
        var crash = installation.Run(["__crash-harness", "queue", root, "after_payload_fsync"], environment: CrashTest);
        Assert.NotEqual(0, crash.Code);
        Assert.Contains("after_payload_fsync", crash.Err);
        // The killed run left exactly one uncommitted payload in spool/tmp and nothing committed.
        Assert.Single(Directory.GetFiles(Path.Combine(root, "spool", "tmp")));

        var store = new QueueStore(Path.Combine(root, "state.db"), readOnly: false);
        await store.InitializeAsync();
        await store.ReconcileAsync(Path.Combine(root, "spool"));
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "spool"), "*", SearchOption.AllDirectories));
        // A creation time of -1 with an empty id is the cursor for the first page.
        Assert.Empty(await store.ListQueuePageAsync(-1, "", CancellationToken.None));
        Assert.Equal((0L, 0L), await store.GetSpoolCapacityTotalsAsync());
    }
}
