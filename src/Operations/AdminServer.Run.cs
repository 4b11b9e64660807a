namespace EvmeTec.Operations;

internal sealed partial class AdminServer
{
    // Owned by the service start and admin channel issue.
    private Task RunAsync() => Task.CompletedTask;
}
