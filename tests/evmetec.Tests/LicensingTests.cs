using EvmeTec.Operations;
using EvmeTec.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvmeTec.Tests;

/// <summary>
/// The licence service, its validation worker and the refusing licence-server stand-in. The
/// licence server cannot be reached here, so every answer comes from RefusingLicenseServer.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "evmetec-licensing-" + Guid.NewGuid().ToString("N"));
    private readonly AppConfiguration configuration;

    public LicensingTests()
    {
        Directory.CreateDirectory(root);
        configuration = new AppConfiguration { StorageRoot = root };
    }

    private string StatePath => Path.Combine(root, "license.dat");

    // The identity a release build carries in its metadata; a test build carries none.
    private static LicenseProductIdentity ReleaseIdentity => new(Guid.NewGuid().ToString(), Guid.NewGuid().ToString());

    private LicenseService Service(HttpMessageHandler handler, bool releaseIdentity = true) => releaseIdentity
        ? new LicenseService(new HttpClient(handler), configuration, ReleaseIdentity)
        : new LicenseService(new HttpClient(handler), configuration);

    // Written as the crash harness writes it, by default with an activation id of the server's form.
    private void CacheValidLicence(DateTimeOffset lastValidatedAt, string? activationId = null) => File.WriteAllText(StatePath,
        $"{{\"Status\":\"valid\",\"LastValidatedAt\":\"{lastValidatedAt:O}\",\"ActivationId\":\"{activationId ?? Guid.NewGuid().ToString()}\",\"LicenseKey\":\"test-key\"}}");

    // The server knows no key: the request reached its activate endpoint well formed and was refused.
    [Fact]
    public async Task ActivationIsRefusedAndCachesNothing()
    {
        var service = Service(new RefusingLicenseServer());
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.ActivateAsync("EVMETEC-0000", CancellationToken.None));
        Assert.Contains("does not know this licence key", refusal.Message);
        Assert.False(File.Exists(StatePath));
        Assert.False(service.AllowsSubmission(DateTimeOffset.UtcNow));
    }

    [Theory]
    [InlineData(true, null, "unknown_key")]
    // The crash harness's own activation id is not one the server issues: it refuses the request.
    [InlineData(true, "crash-test", "refused")]
    [InlineData(false, null, "no_licensing_identity")]
    public async Task RefusedValidationStopsSubmission(bool releaseIdentity, string? activationId, string status)
    {
        CacheValidLicence(DateTimeOffset.UtcNow.AddHours(-25), activationId);
        var service = Service(new RefusingLicenseServer(), releaseIdentity);
        Assert.True(service.AllowsSubmission(DateTimeOffset.UtcNow));

        var state = await service.ValidateAsync(CancellationToken.None);

        Assert.Equal(status, state.Status);
        Assert.Equal(state, service.Load());
        Assert.Equal("test-key", state.LicenseKey);
        Assert.False(service.AllowsSubmission(DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task UnreachableServerLeavesTheCacheAndIsReported()
    {
        CacheValidLicence(DateTimeOffset.UtcNow.AddHours(-25));
        var before = File.ReadAllBytes(StatePath);
        var service = Service(new UnreachableServer());

        await Assert.ThrowsAsync<HttpRequestException>(() => service.ValidateAsync(CancellationToken.None));

        Assert.Equal(before, File.ReadAllBytes(StatePath));
        Assert.True(service.AllowsSubmission(DateTimeOffset.UtcNow));
    }

    [Theory]
    // Due: validated through the stand-in, which refuses; the next check is a full interval away.
    [InlineData(25, false, "unknown_key", 24)]
    // Not due: no call, and the wait runs to the end of the interval.
    [InlineData(1, false, "valid", 23)]
    // Due but the server cannot be reached: the cache stays and the worker retries later.
    [InlineData(25, true, "valid", 1)]
    public async Task WorkerValidatesWhenDue(int hoursSinceValidation, bool serverDown, string status, int waitHours)
    {
        CacheValidLicence(DateTimeOffset.UtcNow.AddHours(-hoursSinceValidation));
        var service = Service(serverDown ? new UnreachableServer() : new RefusingLicenseServer());
        var firstWait = new TaskCompletionSource<TimeSpan>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var worker = new LicenseValidationWorker(service, NullLogger<LicenseValidationWorker>.Instance,
            () => DateTimeOffset.UtcNow,
            (wait, token) =>
            {
                firstWait.TrySetResult(wait);
                return Task.Delay(Timeout.InfiniteTimeSpan, token);
            });

        await worker.StartAsync(CancellationToken.None);
        var waited = await firstWait.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(status, service.Load().Status);
        Assert.InRange(waited, TimeSpan.FromHours(waitHours) - TimeSpan.FromSeconds(10), TimeSpan.FromHours(waitHours));
        Assert.False(worker.ExecuteTask!.IsFaulted);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>A network without the licence server: every request fails before an answer.</summary>
    private sealed class UnreachableServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new HttpRequestException("Name or service not known (api.polar.sh:443)");
    }
}
