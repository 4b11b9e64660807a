/*
 * Hosted service whose startup initializes the queue store and then reconciles it against the
 * "spool" folder under the storage root; stopping does nothing.
 */
using EvmeTec.Storage;

namespace EvmeTec;

public sealed class Worker : IHostedService
{
    private readonly Func<CancellationToken, Task> initialize;

    public Worker(QueueStore store, AppConfiguration configuration) : this(async cancellationToken =>
    {
        await store.InitializeAsync(cancellationToken);
        await store.ReconcileAsync(Path.Combine(configuration.StorageRoot, "spool"), cancellationToken);
    })
    {
    }

    /// <summary>
    /// Accepts any startup delegate in place of the store-based one.
    /// </summary>
    internal Worker(Func<CancellationToken, Task> initialize) { this.initialize = initialize; }

    public Task StartAsync(CancellationToken cancellationToken) => initialize(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
