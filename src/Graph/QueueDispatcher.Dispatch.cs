namespace EvmeTec.Graph;

public sealed partial class QueueDispatcher
{
    // Owned by the Microsoft 365 delivery issue.
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
