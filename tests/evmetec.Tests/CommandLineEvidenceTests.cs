/*
 * Runs the built evmetec program through the Installation fixture against a data root each test
 * rebuilds, and judges logs, status, the passive doctor and __reconcile-data-acl by exit code and
 * by the JSON or text they print. Entry writes JSON-lines log records timestamped relative to the
 * current time, so a window such as --since 15m keeps the same entries on every run. RunJson
 * appends --json and parses standard output, and AddDeadMessageAsync uses QueueStore directly to
 * put a dead message in state.db before the doctor reads it.
 */
using System.Text;
using System.Text.Json;
using EvmeTec.Operations;
using EvmeTec.Storage;
using Microsoft.Extensions.Logging;

namespace EvmeTec.Tests;

/// <summary>
/// logs, status, the passive doctor and the data-ACL installer hook, run through the built
/// program. The tests of one class run one after another, so they share one copy and each sets up
/// the data root it needs.
/// </summary>
public sealed class CommandLineEvidenceTests(Installation installation) : IClassFixture<Installation>
{
    /// <summary>
    /// Carried by the entries old, A, C and stray, so --message can be seen to pick out A and C
    /// only.
    /// </summary>
    private const string MessageId = "3f2a0c1e-8d7b-4c6a-9e5f-1a2b3c4d5e6f";

    private string DataRoot => installation.DataRoot;

    private string Logs => Path.Combine(DataRoot, "logs");

    /// <summary>
    /// The recursive delete clears logs, config.json, state.db and admin-token left behind by any
    /// earlier test.
    /// </summary>
    private void ResetDataRoot()
    {
        if (Directory.Exists(DataRoot)) Directory.Delete(DataRoot, recursive: true);
        Directory.CreateDirectory(DataRoot);
    }

    /// <summary>
    /// A null messageId is written as JSON null, so the entry never matches a --message filter;
    /// with minutesAgo 10 the timestamp falls inside a 15 minute window.
    /// </summary>
    private static string Entry(string name, double minutesAgo, string? messageId = null) =>
        JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["timestamp"] = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo),
            ["level"] = "Information",
            ["event"] = name,
            ["message_id"] = messageId
        });

    /// <summary>
    /// Standard error is the assertion message, so a run that prints nothing shows why; Clone gives
    /// an element that no longer depends on the parsed document.
    /// </summary>
    private static (JsonElement Root, int Code) RunJson(Installation installation, params string[] args)
    {
        var (code, output, error) = installation.Run([.. args, "--json"]);
        Assert.True(output.Length > 0, error);
        return (JsonDocument.Parse(output).RootElement.Clone(), code);
    }

    /// <summary>
    /// Entries are old at 180 minutes, A at 30, B at 10, C at 5 and stray at 1. --since 15m keeps B
    /// and C; --since 1h keeps A, B and C and --tail 2 leaves the last two, B and C; the message id
    /// with 1h drops old by age and B for its null id, leaving A and C. The order A, B, C shows the
    /// day file, its _001 roll, then the next day.
    /// </summary>
    [Theory]
    [InlineData("--since 15m", "B,C")]
    [InlineData("--since 1h --tail 2", "B,C")]
    [InlineData("--since 1h --message " + MessageId, "A,C")]
    public void LogsFilterTheRetainedDayAndSizeRolledFilesInOrder(string options, string expected)
    {
        ResetDataRoot();
        Directory.CreateDirectory(Logs);
        // An older day file, that day's size roll and the next day: a stale entry, a partial line
        // as a crash leaves it, and a file that is not one of the sink's is never read.
        File.WriteAllLines(Path.Combine(Logs, "evmetec20261213.jsonl"),
            [Entry("old", 180, MessageId), Entry("A", 30, MessageId), "{\"timestamp\":\"2026-12-1"]);
        File.WriteAllLines(Path.Combine(Logs, "evmetec20261213_001.jsonl"), [Entry("B", 10)]);
        File.WriteAllLines(Path.Combine(Logs, "evmetec20261214.jsonl"), [Entry("C", 5, MessageId)]);
        File.WriteAllLines(Path.Combine(Logs, "notes.jsonl"), [Entry("stray", 1, MessageId)]);

        // The options string is split on spaces into separate arguments after the logs command.
        var (root, code) = RunJson(installation, ["logs", .. options.Split(' ')]);

        Assert.Equal(0, code);
        Assert.Equal("structured_log", root.GetProperty("source").GetString());
        Assert.Equal("matched", root.GetProperty("outcome").GetString());
        Assert.Equal(expected, string.Join(",", root.GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("event").GetString())));
    }

    [Fact]
    public void LogsReadTheFileTheServiceLoggerIsStillWriting()
    {
        ResetDataRoot();
        var messageId = Guid.NewGuid();
        // The provider stays open, as in the running service, while the CLI reads its file.
        using var provider = new JsonFileLoggerProvider(Path.Combine(Logs, "evmetec.jsonl"));
        var logger = provider.CreateLogger("EvmeTec.Graph.QueueDispatcher");
        logger.LogInformation(new EventId(3001, "queue.accepted"), "Message {MessageId} accepted by Microsoft", messageId);
        logger.LogInformation(new EventId(3002, "queue.idle"), "Dispatcher idle");

        var (root, code) = RunJson(installation, "logs", "--message", messageId.ToString("D"));
        var text = installation.Run(["logs", "--since", "1d"]);

        Assert.Equal(0, code);
        var entry = Assert.Single(root.GetProperty("entries").EnumerateArray());
        Assert.Equal("queue.accepted", entry.GetProperty("event").GetString());
        Assert.Equal(0, text.Code);
        // Text mode prints one line per entry, so the accepted and idle events give two lines.
        Assert.Equal(2, text.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains(messageId.ToString("D"), text.Out);
    }

    [Fact]
    public void LogsReportUnreadableEvidenceAndExitOne()
    {
        ResetDataRoot();
        // Tests run as root, which reads any folder whatever its mode; a file where the log
        // folder belongs cannot be listed by anyone.
        File.WriteAllText(Logs, "not a folder");

        // The same unreadable folder is checked in JSON mode and in text mode, and both must exit
        // 1.
        var (root, code) = RunJson(installation, "logs", "--since", "1d");
        var text = installation.Run(["logs"]);

        Assert.Equal(1, code);
        Assert.Equal("unavailable", root.GetProperty("source").GetString());
        Assert.Equal("evidence_unavailable", root.GetProperty("outcome").GetString());
        Assert.Equal(1, text.Code);
        Assert.StartsWith("Structured log evidence is unavailable", text.Out);
    }

    /// <summary>
    /// Units s, m, h and d are accepted and the amount may be fractional, as 1.5h gives 5400
    /// seconds; zero passes, while a negative amount, a missing amount and the unknown unit w fail.
    /// Program.TryParseDuration is called directly rather than through the built program.
    /// </summary>
    [Theory]
    [InlineData("30m", 1800)]
    [InlineData("1.5h", 5400)]
    [InlineData("2d", 172800)]
    [InlineData("45s", 45)]
    [InlineData("0m", 0)]
    [InlineData("-5m", null)]
    [InlineData("m", null)]
    [InlineData("5w", null)]
    public void DurationsNeedANonnegativeAmountAndAKnownUnit(string value, int? seconds)
    {
        var parsed = Program.TryParseDuration(value, out var duration);

        Assert.Equal(seconds is not null, parsed);
        if (seconds is not null) Assert.Equal(TimeSpan.FromSeconds(seconds.Value), duration);
    }

    [Fact]
    public void StatusWithoutTheServiceReportsItUnavailableWithTheStartupEvidenceReason()
    {
        ResetDataRoot();

        // An empty data root gives a null queue and exit code 1.
        var (root, code) = RunJson(installation, "status");

        Assert.Equal(1, code);
        Assert.Equal("unavailable (windows only)", root.GetProperty("service").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("queue").ValueKind);
        Assert.Contains("unavailable", root.GetProperty("startupEvidence").GetProperty("unavailableReason").GetString());
    }

    /// <summary>
    /// An empty root passes configuration and queue but fails licence; truncated JSON fails
    /// configuration and leaves authorization UNAVAILABLE; an SMTP port of 0 fails configuration;
    /// one dead message fails queue with the count in its evidence.
    /// </summary>
    [Theory]
    [InlineData("none", "configuration", "PASS")]
    [InlineData("none", "queue", "PASS")]
    [InlineData("none", "licence", "FAIL")]
    [InlineData("malformed", "configuration", "FAIL")]
    [InlineData("malformed", "Microsoft 365 authorization", "UNAVAILABLE")]
    [InlineData("limits", "configuration", "FAIL")]
    [InlineData("dead", "queue", "FAIL")]
    public async Task PassiveDoctorJudgesTheLocalDataRoot(string dataRoot, string check, string status)
    {
        ResetDataRoot();
        if (dataRoot == "malformed") File.WriteAllText(Path.Combine(DataRoot, "config.json"), "{\"smtp\":");
        if (dataRoot == "limits") File.WriteAllText(Path.Combine(DataRoot, "config.json"), "{\"smtp\":{\"port\":0}}");
        if (dataRoot == "dead") await AddDeadMessageAsync();

        var (root, code) = RunJson(installation, "doctor");

        // The Windows host probes fail off Windows by design, so the passive doctor exits 1 here.
        Assert.Equal(1, code);
        Assert.Equal("passive", root.GetProperty("mode").GetString());
        // Single also requires each check name to appear exactly once.
        var found = root.GetProperty("checks").EnumerateArray().Single(entry => entry.GetProperty("Name").GetString() == check);
        Assert.Equal(status, found.GetProperty("Status").GetString());
        if (dataRoot == "dead") Assert.Contains("1 dead", found.GetProperty("Evidence").GetString());
        // The doctor only reads: it never creates the queue database.
        Assert.Equal(dataRoot == "dead", File.Exists(Path.Combine(DataRoot, "state.db")));
    }

    /// <summary>
    /// Persist, claim and a permanent failure in that order, since MarkFailedAsync takes the id of
    /// the claimed message.
    /// </summary>
    private async Task AddDeadMessageAsync()
    {
        var store = new QueueStore(Path.Combine(DataRoot, "state.db"), readOnly: false);
        await store.InitializeAsync();
        await store.PersistAsync(Path.Combine(DataRoot, "spool"), "printer", "scanner@example.com", ["office@example.com"],
            new MemoryStream(Encoding.ASCII.GetBytes("Subject: scan\r\n\r\nbody\r\n")));
        var claimed = await store.ClaimNextAsync();
        await store.MarkFailedAsync(claimed!.Message.Id, permanent: true, "graph", "400", "rejected", null);
        // Closes the SQLite connections this process keeps pooled, which would otherwise stay open
        // on state.db after the store is done.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// The first run creates the token as 64 lowercase hex characters; the second run must succeed
    /// and leave the same content.
    /// </summary>
    [Fact]
    public void ReconcileDataAclCreatesTheAdminTokenOnceAndKeepsIt()
    {
        ResetDataRoot();
        var token = Path.Combine(DataRoot, "admin-token");

        var first = installation.Run(["__reconcile-data-acl"]);
        var created = File.ReadAllText(token);
        var second = installation.Run(["__reconcile-data-acl"]);

        Assert.Equal((0, 0), (first.Code, second.Code));
        Assert.Matches("^[0-9a-f]{64}$", created);
        Assert.Equal(created, File.ReadAllText(token));
    }
}
