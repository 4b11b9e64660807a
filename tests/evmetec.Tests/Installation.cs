using System.Diagnostics;

namespace EvmeTec.Tests;

/// <summary>
/// A copy of the build output in a folder of its own. Off Windows the data root sits beside the
/// binaries, so the CLI and ServiceHost run from this copy share a data root no other test sees.
/// </summary>
public sealed class Installation : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "evmetec-test-" + Guid.NewGuid().ToString("N"));

    public string DataRoot => Path.Combine(Root, "data", "format-6");

    public Installation()
    {
        foreach (var source in Directory.EnumerateFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Root, Path.GetRelativePath(AppContext.BaseDirectory, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }
        Directory.CreateDirectory(DataRoot);
    }

    /// <summary>Runs the evmetec CLI of this copy to its end.</summary>
    public (int Code, string Out, string Err) Run(string[] args, string? input = null, Dictionary<string, string>? environment = null)
    {
        using var process = Start("evmetec.dll", args, environment);
        if (input is not null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(120)))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("evmetec " + string.Join(' ', args) + " did not finish.");
        }
        return (process.ExitCode, output.Result, error.Result);
    }

    /// <summary>Starts one of this copy's programs (evmetec.dll or ServiceHost.dll) with redirected streams.</summary>
    public Process Start(string program, string[] args, Dictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(Path.Combine(Root, program));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? []) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
