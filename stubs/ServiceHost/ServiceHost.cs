// Stand-in for the Windows Service Control Manager, which these machines lack. It makes
// evmetec's Main see a service start and then lets Main do everything itself. Run it from the
// same output folder as the evmetec CLI so both use the data root beside the binaries.
internal static class ServiceHost
{
    private static async Task Main()
    {
        Program.IsWindowsService = () => true;
        await Program.Main([]);
    }
}
