/*
 * Runs the built service as a child process and checks it through the same installation's CLI and
 * through AdminClient. RunningService writes config.json with SMTP on a free loopback port,
 * creates the admin credential and persists one message. It lets subclasses add state through
 * BeforeStartAsync, then starts ServiceHost and polls the admin status call until it answers or 60
 * seconds pass. On disposal it sends SIGTERM off Windows and requires exit code 0 within 30
 * seconds. RecoveringService starts the same way over a dead message and an orphan payload.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvmeTec.Operations;
using EvmeTec.Policy;
using EvmeTec.Storage;

namespace EvmeTec.Tests;

/// <summary>
/// One running service for the whole class: an installation copy with its own data root, a
/// config.json with SMTP on a spare loopback port, the admin credential, one queued message, and
/// ServiceHost (the SCM stand-in) started from the copy. The CLI of the same copy talks to it over
/// the fixed admin port, so the classes that start ServiceHost share one collection.
/// </summary>
public class RunningService : IAsyncLifetime
{
    /// <summary>
    /// Each fixture has its own installation copy and data root.
    /// </summary>
    public Installation Installation { get; } = new();
    /// <summary>
    /// Chosen before start so config.json and the assertions agree on the port.
    /// </summary>
    public int SmtpPort { get; } = AdminServerTests.FreePort();
    public string TokenPath => Path.Combine(Installation.DataRoot, "admin-token");
    public string MessageId { get; private set; } = "";
    private Process? host;

    public (int Code, string Out, string Err) Cli(params string[] args) => Installation.Run(args);

    public (int Code, string Out, string Err) CliWithInput(string input, params string[] args) => Installation.Run(args, input);

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(Installation.DataRoot, "config.json"), JsonSerializer.Serialize(new
        {
            smtp = new { listenAddress = "127.0.0.1", port = SmtpPort },
            microsoft365 = new { relayMailbox = "relay@example.com" }
        }));
        // Must run before the service starts; TokenPath points into the same data root.
        AdminCredential.Ensure(Installation.DataRoot);
        // The message is persisted before the start, as SMTP intake would have left it.
        var store = new QueueStore(Path.Combine(Installation.DataRoot, "state.db"), false);
        await store.InitializeAsync();
        await BeforeStartAsync(store, Path.Combine(Installation.DataRoot, "spool"));
        await using (var payload = new MemoryStream("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\nscan\r\n"u8.ToArray()))
            MessageId = (await store.PersistAsync(Path.Combine(Installation.DataRoot, "spool"), "scanner",
                "scanner@example.com", ["ops@example.com"], payload)).Id;
        // Releases pooled handles on state.db before the service process opens the same file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        host = Installation.Start("ServiceHost.dll", []);
        var errors = new StringBuilder();
        // Only stderr is kept, for the failure message; stdout is read and discarded so a full
        // pipe cannot stall the child.
        host.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        host.OutputDataReceived += (_, _) => { };
        host.BeginErrorReadLine();
        host.BeginOutputReadLine();
        // Each failed status call waits 250 ms and tries again while the process lives and the
        // deadline holds.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var client = new AdminClient(TokenPath);
                await client.StatusAsync();
                return;
            }
            catch (Exception) when (!host.HasExited && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
            }
            catch (Exception error)
            {
                // Reached when the host has exited or the 60 seconds are over; the collected
                // stderr is read under the same lock the handler takes.
                lock (errors) throw new InvalidOperationException("ServiceHost did not open the admin channel: " + errors, error);
            }
        }
    }

    /// <summary>What the data root holds before the service starts, besides the queued message.</summary>
    protected virtual Task BeforeStartAsync(QueueStore store, string spool) => Task.CompletedTask;

    /// <summary>
    /// Declared to send signal 15, SIGTERM, on platforms other than Windows.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public async Task DisposeAsync()
    {
        if (host is not null)
        {
            // SIGTERM is what the host's console lifetime stops on, as the SCM's stop would be.
            if (!OperatingSystem.IsWindows()) kill(host.Id, 15);
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Set false only when the 30-second wait ran out and the process tree was killed; the
            // code is then -1.
            var stopped = true;
            try { await host.WaitForExitAsync(wait.Token); }
            catch (OperationCanceledException) { host.Kill(entireProcessTree: true); stopped = false; }
            var code = stopped ? host.ExitCode : -1;
            host.Dispose();
            // Disposed before the exit-code check, so a failed stop still removes the
            // installation.
            Installation.Dispose();
            // Reported as a class cleanup failure: the service must stop on its own, with exit 0.
            if (code != 0) throw new InvalidOperationException(stopped ? "ServiceHost stopped with exit code " + code : "ServiceHost did not stop within 30 seconds.");
            return;
        }
        Installation.Dispose();
    }
}

/// <summary>
/// Shares the RunningService collection, so these tests never run alongside the recovery tests,
/// which use the same fixed admin port.
/// </summary>
[Collection(nameof(RunningService))]
public sealed class ServiceEndToEndTests(RunningService service) : IClassFixture<RunningService>
{
    [Fact]
    public async Task DeviceAddListShowDisableRemove()
    {
        var added = service.Cli("device", "add", "--name", "scanner", "--source", "127.0.0.1", "--sender", "scanner@example.com");
        Assert.True(added.Code == 0, added.Err);
        // The CLI echoes the configured listen address and port, with \n line ends.
        Assert.Contains($"SMTP server: 127.0.0.1\nPort: {service.SmtpPort}\n", added.Out);
        // Captures the 36-character hyphenated id printed after the device name.
        var scanner = Regex.Match(added.Out, @"Device added: scanner \(([0-9a-f-]{36})\)").Groups[1].Value;
        Assert.NotEmpty(scanner);

        // Without --sender the relay mailbox the service reports is the default.
        var withUser = service.Cli("device", "add", "--name", "copier", "--source", "192.168.10.0/24", "--username", "copier", "--domain", "Example.org", "--json");
        Assert.True(withUser.Code == 0, withUser.Err);
        using var created = JsonDocument.Parse(withUser.Out);
        var copier = created.RootElement.GetProperty("id").GetString()!;
        var password = created.RootElement.GetProperty("generatedPassword").GetString()!;
        Assert.Equal("relay@example.com", created.RootElement.GetProperty("sender").GetString());
        var stored = (await new QueueStore(Path.Combine(service.Installation.DataRoot, "state.db"), true).ListDevicesAsync()).Single(device => device.Id == copier);
        // The stored hash must verify against the generated password returned in the JSON.
        Assert.True(DevicePolicy.VerifyPassword(password, stored.PasswordHash!));
        Assert.Equal(DeviceAuthMode.UsernamePassword, stored.AuthMode);
        // --domain Example.org is stored lower-cased as the only recipient value.
        Assert.Equal(["example.org"], stored.RecipientValues);

        var list = service.Cli("device", "list");
        // List lines are tab-separated: id, name, source and enabled state.
        Assert.Contains($"{scanner}\tscanner\t127.0.0.1\tenabled", list.Out);
        Assert.Contains($"{copier}\tcopier\t192.168.10.0/24\tenabled", list.Out);
        var show = service.Cli("device", "show", "copier");
        Assert.Contains("Auth: UsernamePassword", show.Out);
        Assert.Contains("Password configured: True", show.Out);

        Assert.Equal(0, service.Cli("device", "disable", scanner).Code);
        Assert.Contains("Enabled: False", service.Cli("device", "show", scanner).Out);
        Assert.Equal(0, service.Cli("device", "remove", copier).Code);
        Assert.DoesNotContain(copier, service.Cli("device", "list").Out);
        var missing = service.Cli("device", "show", copier);
        Assert.Equal(1, missing.Code);
        // After removal, show exits 1 and carries the service's 404.
        Assert.Contains("HTTP 404", missing.Err);
    }

    [Theory]
    [InlineData("--source", "300.1.1.1")]
    [InlineData("--source", "10.0.0.0/33")]
    [InlineData("--sender", "not-a-mailbox")]
    [InlineData("--domain", "no domain")]
    public void DeviceAddRefusesInvalidInput(string option, string value)
    {
        string[] args = ["device", "add", "--name", "bad", "--source", "10.0.0.5", "--sender", "bad@example.com"];
        var index = Array.IndexOf(args, option);
        // Overwrites the value after an option already present, or appends the option and value.
        // For --source at index 4 this takes args[..5], the new value, then args[6..]; --domain is
        // appended.
        args = index < 0 ? [.. args, option, value] : [.. args[..(index + 1)], value, .. args[(index + 2)..]];
        var result = service.Cli(args);
        // Invalid input exits 2 with the service's HTTP 400, and no device named bad is listed
        // afterwards.
        Assert.Equal(2, result.Code);
        Assert.Contains("refused the request (HTTP 400)", result.Err);
        Assert.DoesNotContain("\tbad\t", service.Cli("device", "list").Out);
    }

    [Fact]
    public void QueueListShowAndRefusals()
    {
        var list = service.Cli("queue", "list");
        Assert.True(list.Code == 0, list.Err);
        Assert.Contains($"{service.MessageId}\tqueued\t", list.Out);
        using (var array = JsonDocument.Parse(service.Cli("queue", "list", "--state", "queued", "--json").Out))
            Assert.Equal(service.MessageId, array.RootElement.EnumerateArray().Single().GetProperty("Id").GetString());
        Assert.Contains("State: queued\n", service.Cli("queue", "show", service.MessageId).Out);

        // A queued message is neither retried nor deleted; the store's reason reaches the operator.
        var retry = service.Cli("queue", "retry", service.MessageId);
        Assert.Equal(1, retry.Code);
        Assert.Contains("(HTTP 409): Only dead or retry messages may be retried.", retry.Err);
        var delete = service.Cli("queue", "delete", service.MessageId, "--yes");
        Assert.Equal(1, delete.Code);
        Assert.Contains("(HTTP 409): Only dead or sent messages may be deleted.", delete.Err);
        // Both refused operations left the message queued.
        Assert.Contains("State: queued\n", service.Cli("queue", "show", service.MessageId).Out);
    }

    [Fact]
    public void DiagnosticsEnableStatusDisable()
    {
        Assert.Contains("Diagnostic mode enabled until", service.Cli("diagnostics", "enable").Out);
        Assert.Contains("Diagnostic mode is enabled until", service.Cli("diagnostics", "status").Out);
        // Enabling writes diagnostic-mode.json into the data root.
        Assert.True(File.Exists(Path.Combine(service.Installation.DataRoot, "diagnostic-mode.json")));
        Assert.Contains("Diagnostic mode disabled.", service.Cli("diagnostics", "disable").Out);
        Assert.Contains("Diagnostic mode is disabled.", service.Cli("diagnostics", "status").Out);
    }

    [Fact]
    public void SupportBundleHoldsRedactedEntries()
    {
        var result = service.Cli("support-bundle", "create");
        Assert.True(result.Code == 0, result.Err);
        var path = result.Out.Trim();
        // The CLI prints the bundle path, which lies under the data root.
        Assert.StartsWith(service.Installation.DataRoot, path);
        using var zip = ZipFile.OpenRead(path);
        // Subset: the bundle holds at least these four entries, and possibly more.
        Assert.Subset(zip.Entries.Select(entry => entry.FullName).ToHashSet(),
            new HashSet<string> { "config-redacted.json", "queue.json", "certificate.json", "version.txt" });
        var token = File.ReadAllText(service.TokenPath);
        foreach (var entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open());
            var text = reader.ReadToEnd();
            // No entry may contain the admin token or the relay mailbox from config.json.
            Assert.DoesNotContain(token, text);
            Assert.DoesNotContain("relay@example.com", text);
        }
    }

    [Fact]
    public void LiveDoctorRunsTheServicesChecksAndExitsOneOnAFailure()
    {
        var result = service.Cli("doctor", "--live");
        Assert.Equal(1, result.Code);
        // Exit code 1 means some check failed, while the queue check passes on the one persisted
        // message.
        Assert.Contains("[PASS] queue: 1 messages", result.Out);
    }

    [Fact]
    public void TestDeliveryIsRefusedUntilAuthorizationIsReady()
    {
        var result = service.Cli("test", "microsoft365", "--to", "someone@example.com");
        Assert.Equal(1, result.Code);
        Assert.Contains("(HTTP 409): Microsoft 365 authorization is not ready; test delivery is blocked", result.Err);
    }

    [Fact]
    public void CertificateStatusReportsMissingCertificate()
    {
        var result = service.Cli("certificate", "status");
        Assert.Equal(1, result.Code);
        Assert.Contains("[FAIL] certificate missing", result.Out);
    }

    [Fact]
    public async Task AdminStatusThroughAdminClient()
    {
        using var client = new AdminClient(service.TokenPath);
        var status = await client.StatusAsync();
        // The one message persisted before start.
        Assert.Equal(1, status.QueueMessages);
        Assert.Contains($"bound on 127.0.0.1:{service.SmtpPort}", status.SmtpListener);
    }

    [Fact]
    public void LicenseStatusReportsTheUnlicensedState()
    {
        var text = service.Cli("license", "status");
        Assert.True(text.Code == 0, text.Err);
        Assert.StartsWith("License: not_activated", text.Out);
        using var json = JsonDocument.Parse(service.Cli("license", "status", "--json").Out);
        Assert.False(json.RootElement.GetProperty("Activated").GetBoolean());
    }

    [Fact]
    public void LicenseActivationFromStandardInputIsRefusedAndCachesNothing()
    {
        // The key arrives over standard input and must appear in no output and leave no
        // license.dat behind.
        var result = service.CliWithInput("EVMETEC-TEST-KEY\n", "license", "activate", "--stdin");
        Assert.Equal(1, result.Code);
        Assert.Contains("(HTTP 409): This build carries no licensing identity; licence activation is refused.", result.Err);
        Assert.DoesNotContain("EVMETEC-TEST-KEY", result.Out + result.Err);
        Assert.False(File.Exists(Path.Combine(service.Installation.DataRoot, "license.dat")));
        Assert.StartsWith("License: not_activated", service.Cli("license", "status").Out);
    }

    [Fact]
    public void WrongTokenExitsWithThree()
    {
        var token = File.ReadAllText(service.TokenPath);
        // Replaced with 64 zeros; the real token is restored in finally so later tests against the
        // shared service still authenticate.
        File.WriteAllText(service.TokenPath, new string('0', 64));
        try
        {
            var result = service.Cli("device", "list");
            // The CLI maps the service's 401 to exit code 3.
            Assert.Equal(3, result.Code);
            Assert.Contains("HTTP 401", result.Err);
        }
        finally
        {
            File.WriteAllText(service.TokenPath, token);
        }
    }
}

/// <summary>
/// A service that starts over a message the dispatcher left dead after a permanent failure and a
/// payload whose row was never written, as a crash between the two leaves it.
/// </summary>
public sealed class RecoveringService : RunningService
{
    public string DeadId { get; private set; } = "";

    public string OrphanId { get; } = Guid.NewGuid().ToString("D");

    protected override async Task BeforeStartAsync(QueueStore store, string spool)
    {
        await using (var payload = new MemoryStream("Subject: scan\r\n\r\nrejected\r\n"u8.ToArray()))
            DeadId = (await store.PersistAsync(spool, "scanner", "scanner@example.com", ["ops@example.com"], payload)).Id;
        // Claimed and then failed permanently, so the message is dead before the service starts.
        await store.ClaimNextAsync();
        await store.MarkFailedAsync(DeadId, permanent: true, "permanent", "400", "rejected by Graph", null);
        // A payload in spool/root with no row, which startup must record as a dead message.
        File.WriteAllText(Path.Combine(spool, "root", OrphanId + ".eml"), "committed without a row");
    }
}

[Collection(nameof(RunningService))]
public sealed class QueueRecoveryEndToEndTests(RecoveringService service) : IClassFixture<RecoveringService>
{
    [Fact]
    public void StartupRecordsAnOrphanPayloadAsDeadAndDeleteRemovesIt()
    {
        // By the time the tests run, startup has listed the orphan as dead.
        Assert.Contains($"{service.OrphanId}\tdead\t", service.Cli("queue", "list").Out);
        var delete = service.Cli("queue", "delete", service.OrphanId, "--yes");
        Assert.True(delete.Code == 0, delete.Err);
        Assert.DoesNotContain(service.OrphanId, service.Cli("queue", "list").Out);
        // Deleting the orphan through the CLI also removes its payload file.
        Assert.False(File.Exists(Path.Combine(service.Installation.DataRoot, "spool", "root", service.OrphanId + ".eml")));
    }

    [Fact]
    public void RetryAllPutsTheDeadMessageBackInTheQueue()
    {
        Assert.Contains("State: dead\n", service.Cli("queue", "show", service.DeadId).Out);
        var retry = service.Cli("queue", "retry-all", "--yes");
        Assert.True(retry.Code == 0, retry.Err);
        // Retry-all moved the dead message back to retry.
        Assert.Contains("State: retry\n", service.Cli("queue", "show", service.DeadId).Out);
    }
}
