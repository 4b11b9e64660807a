/*
 * Queries, stops and restarts a Windows service through the Service Control Manager, and sets its
 * failure-recovery flag by running sc.exe. Each public method returns a fallback or does nothing
 * off Windows, then finds the service by a case-insensitive name match among all installed
 * services and disposes the matching controller after use. GetStatus turns permission-related
 * exceptions into status text, while StopIfInstalled and RestartIfInstalled let exceptions
 * through, including the timeout from a 30-second wait.
 */
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace EvmeTec.Operations;

public static class WindowsServiceControl
{
    internal static void EnableFailureRecoveryForErrorStops()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Sets the failure-actions flag for "evmetec" only, so recovery actions also run when
        // the service stops with an error, not just on a crash. The service name here is fixed and
        // ignores the parameters of the other methods.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe")) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, ArgumentList = { "failureflag", "evmetec", "1" } }) ?? throw new InvalidOperationException("SCM recovery configuration could not start.");
        // Both pipes are drained asynchronously before waiting, so a full output or error buffer
        // cannot block sc.exe from exiting.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Waits at most 10 seconds, then kills the process and throws.
        if (!process.WaitForExit(10000)) { process.Kill(); throw new InvalidOperationException("SCM recovery configuration timed out."); }
        // Ensures both reads have finished after exit.
        Task.WaitAll(output, error);
        if (process.ExitCode != 0) throw new InvalidOperationException("SCM recovery configuration failed; repair the signed installation.");
    }

    public static string GetStatus(string serviceName = "evmetec")
    {
        if (!OperatingSystem.IsWindows())
            return "Unavailable (Windows only)";

        try
        {
            // A case-insensitive match means "EvmeTec" also finds a service named "evmetec".
            var controller = ServiceController.GetServices()
                .FirstOrDefault(candidate => string.Equals(candidate.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            if (controller is null)
                return "Not installed";

            try
            {
                // Refresh makes Status reflect the current SCM state rather than any cached value.
                controller.Refresh();
                return controller.Status.ToString();
            }
            finally
            {
                controller.Dispose();
            }
        }
        catch (InvalidOperationException) { return "Unavailable (insufficient permission)"; }
        catch (System.ComponentModel.Win32Exception) { return "Unavailable (insufficient permission)"; }
        catch (System.Security.SecurityException) { return "Unavailable (insufficient permission)"; }
    }

    /// <summary>
    /// Stops the service if it is installed.
    /// The method waits until the Service Control Manager reports Stopped.
    /// Missing services are a successful no-op.
    /// </summary>
    public static void StopIfInstalled(string serviceName = "evmetec")
    {
        if (!OperatingSystem.IsWindows()) return;

        using var controller = ServiceController.GetServices()
            .FirstOrDefault(candidate => string.Equals(candidate.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        if (controller is null) return;

        controller.Refresh();
        // Stop is skipped when the service is already stopped or stopping; the wait below then
        // covers both cases.
        if (controller.Status is not ServiceControllerStatus.Stopped and not ServiceControllerStatus.StopPending)
            controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    public static void RestartIfInstalled(string serviceName = "evmetec")
    {
        if (!OperatingSystem.IsWindows()) return;

        using var controller = ServiceController.GetServices()
            .FirstOrDefault(candidate => string.Equals(candidate.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
        if (controller is null) return;

        controller.Refresh();
        // A running or paused service is stopped first, a stopping one is awaited, and a stopped
        // one goes straight to Start.
        if (controller.Status is not ServiceControllerStatus.Stopped and not ServiceControllerStatus.StopPending)
        {
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        else if (controller.Status == ServiceControllerStatus.StopPending)
        {
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }

        // If Running is not reached within 30 seconds, WaitForStatus throws a timeout exception.
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

}
