using System.Net;
using System.Text.Json;
using EvmeTec.Graph;
using EvmeTec.Operations;
using EvmeTec.Storage;
using EvmeTec.Stubs;

namespace EvmeTec.Tests;

public sealed class LiveDoctorAndSetupTests : IDisposable
{
    private const string Active = "1111111111111111111111111111111111111111";
    private const string Candidate = "2222222222222222222222222222222222222222";
    private readonly string folder = Directory.CreateTempSubdirectory("evmetec-doctor-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string ConfigPath => Path.Combine(folder, "config.json");

    private static AppConfiguration Ready(string storageRoot) => new()
    {
        StorageRoot = storageRoot,
        Microsoft365 =
        {
            TenantId = "contoso.onmicrosoft.com", ClientId = "5d1b2a40-3c8e-4f6a-9b7d-1e2f3a4b5c6d",
            RelayMailbox = "relay@contoso.example", OutOfScopeMailbox = "other@contoso.example",
            CertificateThumbprint = Active, AuthorizationState = "ready"
        }
    };

    private async Task<(GraphStandIn Graph, Dictionary<string, DoctorCheck> Checks, int ExitCode)> LiveDoctorAsync(
        HashSet<string>? allowedMailboxes, Func<string, string, string, CancellationToken, Task<string>>? token = null)
    {
        var configuration = Ready(folder);
        var database = Path.Combine(folder, "state.db");
        await new QueueStore(database, false).InitializeAsync();
        File.WriteAllText(Path.Combine(folder, "license.dat"), JsonSerializer.Serialize(
            new LicenseState("valid", DateTimeOffset.UtcNow.AddDays(-2), null, Guid.NewGuid().ToString(), "key-1")));
        var graph = new GraphStandIn { AllowedMailboxes = allowedMailboxes };
        using var graphHttp = new HttpClient(graph);
        using var licenseHttp = new HttpClient(new RefusingLicenseServer());
        var checks = await new Doctor(configuration, new QueueStore(database, true),
            new LicenseService(licenseHttp, configuration, new LicenseProductIdentity(Guid.NewGuid().ToString(), Guid.NewGuid().ToString())),
            new GraphTransport(graphHttp, "https://graph.test", token ?? ((_, _, _, _) => Task.FromResult("token"))))
            .RunAsync(CancellationToken.None);
        return (graph, checks.ToDictionary(check => check.Name), LiveDoctorReport.Create(checks).ExitCode);
    }

    [Theory]
    [InlineData(true, "PASS", "Graph refused sendMail for the out-of-scope mailbox (HTTP 403).")]
    [InlineData(false, "FAIL", "SECURITY GATE FAILED: Graph returned HTTP 202 for the out-of-scope mailbox; expected 403.")]
    public async Task LiveDoctorProvesTheMailboxScopeAgainstGraph(bool scoped, string outOfScopeStatus, string outOfScopeEvidence)
    {
        var (graph, checks, exitCode) = await LiveDoctorAsync(scoped ? ["relay@contoso.example"] : null);

        Assert.Equal(["certificate", "graph-identity", "graph-reachability", "relay-mailbox-allowed", "out-of-scope-mailbox-denied", "license", "queue"], checks.Keys);
        Assert.All(new[] { "graph-identity", "graph-reachability", "relay-mailbox-allowed", "queue" }, name => Assert.Equal("PASS", checks[name].Status));
        Assert.Equal((outOfScopeStatus, outOfScopeEvidence), (checks["out-of-scope-mailbox-denied"].Status, checks["out-of-scope-mailbox-denied"].Evidence));
        Assert.Equal(scoped ? ["relay@contoso.example"] : ["relay@contoso.example", "other@contoso.example"], graph.Sent.Select(sent => sent.Mailbox));
        // The refusing licence server does not know the key, so new intake is refused.
        Assert.Equal(("FAIL", "refused"), (checks["license"].Status, checks["license"].NewIntakeImpact));
        Assert.Equal("FAIL", checks["certificate"].Status);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public async Task LiveDoctorReportsAThrowingProbeAsARedactedFail()
    {
        var (graph, checks, _) = await LiveDoctorAsync(["relay@contoso.example"],
            (_, _, _, _) => throw new HttpRequestException("token endpoint: access_token=abc123 refused for relay@contoso.example"));

        Assert.All(new[] { "graph-identity", "graph-reachability", "relay-mailbox-allowed", "out-of-scope-mailbox-denied" }, name =>
        {
            Assert.Equal("FAIL", checks[name].Status);
            Assert.Equal("token endpoint: access_token=[REDACTED] refused for [REDACTED_EMAIL]", checks[name].Evidence);
            Assert.NotNull(checks[name].CorrectiveAction);
        });
        Assert.Equal("PASS", checks["queue"].Status);
        Assert.Empty(graph.Requests);
    }

    // The refusal before authorization is ready is tested through the running service.
    [Fact]
    public async Task TestDeliveryGoesThroughGraphOnceAuthorizationIsReady()
    {
        var configuration = Ready(folder);
        var graph = new GraphStandIn { AllowedMailboxes = ["relay@contoso.example"] };
        using var http = new HttpClient(graph);
        var transport = new GraphTransport(http, "https://graph.test", (_, _, _, _) => Task.FromResult("token"));

        var result = await AdminTestDelivery.SendAsync(configuration, transport, "Someone@Example.com", CancellationToken.None);
        Assert.Equal(default, result.Kind);
        var delivered = Assert.Single(graph.Sent);
        Assert.Equal("relay@contoso.example", delivered.Mailbox);
        var mime = System.Text.Encoding.UTF8.GetString(delivered.Mime!);
        Assert.Contains("To: someone@example.com\r\nSubject: evmetec test\r\n", mime);
    }

    [Fact]
    public async Task RotationActivationSavesThenSwapsTheRuntimeIdentity()
    {
        Ready(folder).Save(ConfigPath);
        var runtime = AppConfiguration.Load(ConfigPath);
        var clock = new FixedClock(new DateTimeOffset(2027, 3, 1, 12, 0, 0, TimeSpan.Zero));
        string? verified = null;
        var result = await AdminCertificateRotation.ActivateAsync(runtime, ConfigPath, "22222222 22222222 22222222 22222222 22222222",
            thumbprint => thumbprint == Candidate,
            (identity, thumbprint, _) => { verified = identity.ClientId + "/" + thumbprint; return Task.CompletedTask; },
            CancellationToken.None, clock);

        Assert.Equal("5d1b2a40-3c8e-4f6a-9b7d-1e2f3a4b5c6d/" + Candidate, verified);
        Assert.Equal((true, Candidate, Active, clock.Now.AddDays(7)),
            (result.activated, result.thumbprint, result.previousThumbprint, result.retainPreviousUntil));
        var saved = AppConfiguration.Load(ConfigPath).Microsoft365;
        Assert.Equal((Candidate, Active, clock.Now.AddDays(7)),
            (saved.CertificateThumbprint, saved.PendingRetirementThumbprint, saved.PendingRetirementAfter));
        Assert.Equal(Candidate, runtime.Microsoft365.CertificateThumbprint);
    }

    [Theory]
    [InlineData("pending-retirement", "still pending retirement")]
    [InlineData("drifted-runtime", "Runtime identity differs")]
    [InlineData("unusable-candidate", "usable client-auth certificate")]
    [InlineData("verify-fails", "Entra refused the candidate")]
    public async Task RotationActivationRefusesAndSavesNothing(string refusal, string reason)
    {
        var persisted = Ready(folder);
        if (refusal == "pending-retirement")
        {
            persisted.Microsoft365.PendingRetirementThumbprint = "3333333333333333333333333333333333333333";
            persisted.Microsoft365.PendingRetirementAfter = DateTimeOffset.UtcNow.AddDays(3);
        }
        persisted.Save(ConfigPath);
        var before = File.ReadAllBytes(ConfigPath);
        var runtime = AppConfiguration.Load(ConfigPath);
        if (refusal == "drifted-runtime") runtime.Microsoft365.RelayMailbox = "moved@contoso.example";
        var verifyCalls = 0;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AdminCertificateRotation.ActivateAsync(
            runtime, ConfigPath, Candidate, _ => refusal != "unusable-candidate",
            (_, _, _) =>
            {
                verifyCalls++;
                return refusal == "verify-fails" ? throw new InvalidOperationException("Entra refused the candidate.") : Task.CompletedTask;
            },
            CancellationToken.None));

        Assert.Contains(reason, error.Message);
        Assert.Equal(refusal == "verify-fails" ? 1 : 0, verifyCalls);
        Assert.Equal(before, File.ReadAllBytes(ConfigPath));
        Assert.Equal(Active, runtime.Microsoft365.CertificateThumbprint);
    }

    [Fact]
    public void Microsoft365CommitSavesBeforeRetiringAndClearsTheRetirementAfterIt()
    {
        var configuration = Ready(folder);
        configuration.Microsoft365.PendingRetirementThumbprint = "3333333333333333333333333333333333333333";
        configuration.Microsoft365.PendingRetirementAfter = DateTimeOffset.UtcNow.AddDays(-1);
        List<string> steps = [];
        SetupConfiguration.CommitMicrosoft365Configuration(configuration, configuration.Microsoft365.PendingRetirementThumbprint,
            () => steps.Add("save:" + (configuration.Microsoft365.PendingRetirementThumbprint ?? "cleared")),
            thumbprint => steps.Add("remove:" + thumbprint));
        Assert.Equal(["save:3333333333333333333333333333333333333333", "remove:3333333333333333333333333333333333333333", "save:cleared"], steps);

        // A removal that fails leaves the retirement recorded, so a rerun of setup retries it.
        configuration.Microsoft365.PendingRetirementThumbprint = "3333333333333333333333333333333333333333";
        Assert.Throws<PlatformNotSupportedException>(() => SetupConfiguration.CommitMicrosoft365Configuration(
            configuration, configuration.Microsoft365.PendingRetirementThumbprint, () => configuration.Save(ConfigPath),
            _ => throw new PlatformNotSupportedException()));
        Assert.NotNull(AppConfiguration.Load(ConfigPath).Microsoft365.PendingRetirementThumbprint);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HostCommitRollsBackTheFileAndFirewallWhenTheRestartFails(bool existed)
    {
        var original = new AppConfiguration { StorageRoot = folder };
        if (existed) original.Save(ConfigPath);
        var before = existed ? File.ReadAllBytes(ConfigPath) : null;
        var changed = new AppConfiguration { StorageRoot = folder, Smtp = { Port = 2525 } };
        List<int> firewall = [];
        var restarts = 0;

        Assert.Throws<InvalidOperationException>(() => SetupConfiguration.CommitHostConfiguration(changed, ConfigPath, 25,
            firewall.Add, () => { if (restarts++ == 0) throw new InvalidOperationException("service did not start"); }));

        Assert.Equal([2525, 25], firewall);
        Assert.Equal(2, restarts);
        if (existed) Assert.Equal(before, File.ReadAllBytes(ConfigPath));
        else Assert.False(File.Exists(ConfigPath));
    }

    [Fact]
    public void ProvisioningCheckpointRecordsTheApplicationAndRefusesAnother()
    {
        var configuration = new AppConfiguration { StorageRoot = folder };
        var saves = 0;
        SetupConfiguration.PersistProvisioningCheckpoint(configuration, "contoso.onmicrosoft.com",
            "{5D1B2A40-3C8E-4F6A-9B7D-1E2F3A4B5C6D}", () => saves++);
        Assert.Equal(("5d1b2a40-3c8e-4f6a-9b7d-1e2f3a4b5c6d", "provisioning_incomplete", 1),
            (configuration.Microsoft365.ClientId, configuration.Microsoft365.AuthorizationState, saves));

        Assert.Throws<InvalidOperationException>(() => SetupConfiguration.PersistProvisioningCheckpoint(configuration,
            "contoso.onmicrosoft.com", "9f8e7d6c-5b4a-4321-8765-0fedcba98765", () => saves++));
        Assert.Throws<InvalidOperationException>(() => SetupConfiguration.PersistProvisioningCheckpoint(configuration,
            "fabrikam.onmicrosoft.com", "5d1b2a40-3c8e-4f6a-9b7d-1e2f3a4b5c6d", () => saves++));
        Assert.Throws<InvalidOperationException>(() => SetupConfiguration.PersistProvisioningCheckpoint(
            new AppConfiguration(), "contoso.onmicrosoft.com", "not-a-guid", () => saves++));
        Assert.Equal(1, saves);
    }

    [Theory]
    [InlineData(HttpStatusCode.Accepted, HttpStatusCode.Forbidden, "ready")]
    [InlineData(HttpStatusCode.Forbidden, HttpStatusCode.Forbidden, "authorization_pending")]
    [InlineData(HttpStatusCode.Accepted, HttpStatusCode.Accepted, "SECURITY GATE FAILED: Graph returned HTTP 202 for the out-of-scope mailbox")]
    [InlineData(HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, "SECURITY GATE FAILED: Graph returned HTTP 401 for the relay mailbox")]
    public void GraphAuthorizationStateFollowsTheSecurityGate(HttpStatusCode allowed, HttpStatusCode outOfScope, string expected)
    {
        string actual;
        try { actual = SetupConfiguration.ResolveGraphAuthorizationState(allowed, outOfScope); }
        catch (InvalidOperationException error) { actual = error.Message; }
        Assert.StartsWith(expected, actual);
    }

    [Fact]
    public void ProvisioningErrorSummaryIsOneRedactedBoundedLine()
    {
        var stderr = "Connect-MgGraph: Authorization: Bearer eyJhbGciOi.eyJzdWIiOi.c2lnbmF0dXJl\r\n" +
            "admin relay@contoso.example password=hunter2\n-----BEGIN PRIVATE KEY-----\nMIIEvQIBADANBg\n-----END PRIVATE KEY-----\n\t" +
            "{\"client_secret\": \"s3cret value\"} DB_PASSWORD=hunter3 " +
            new string('x', 5000);
        var summary = ProvisioningOutput.SafeErrorSummary(stderr);

        Assert.StartsWith("Provisioning error: Connect-MgGraph: Authorization: Bearer [REDACTED]", summary);
        Assert.Contains("[REDACTED_EMAIL] password=[REDACTED] [REDACTED_PRIVATE_KEY]", summary);
        Assert.DoesNotContain("eyJ", summary);
        Assert.DoesNotContain("MIIEvQ", summary);
        Assert.Contains("client_secret=[REDACTED]} DB_PASSWORD=[REDACTED]", summary);
        Assert.DoesNotContain("hunter3", Redactor.Sanitize(stderr));
        Assert.DoesNotContain(summary, character => char.IsControl(character));
        Assert.True(summary.Length <= "Provisioning error: ".Length + 401, summary.Length.ToString());
        Assert.Equal("Provisioning error: PowerShell wrote no error output.", ProvisioningOutput.SafeErrorSummary(" \r\n"));
    }

    // Off Windows, host setup stops at the LocalMachine certificate store and Microsoft 365 setup
    // at the missing powershell.exe, after finding the installed provisioning script.
    [Theory]
    [InlineData(new[] { "setup", "--listen-address", "127.0.0.1", "--port", "2525", "--json" }, "X509Store")]
    [InlineData(new[] { "setup", "microsoft365", "--mailbox", "relay@contoso.example", "--out-of-scope", "other@contoso.example", "--tenant", "contoso.onmicrosoft.com", "--json" }, "powershell.exe")]
    public void SetupCommandsRunUntilTheMissingWindowsPart(string[] args, string stop)
    {
        if (OperatingSystem.IsWindows()) return;
        using var installation = new Installation();
        new AppConfiguration { Microsoft365 = { CertificateThumbprint = Active } }.Save(Path.Combine(installation.DataRoot, "config.json"));
        var (code, _, error) = installation.Run(args);
        using var report = JsonDocument.Parse(error);
        Assert.Equal((1, "operation_failed"), (code, report.RootElement.GetProperty("category").GetString()));
        Assert.Contains(stop, report.RootElement.GetProperty("details").GetString());
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now => now;
        public override DateTimeOffset GetUtcNow() => now;
    }
}
