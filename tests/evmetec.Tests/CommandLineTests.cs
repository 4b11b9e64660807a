/*
 * Runs the built program through the Installation fixture and checks help text, the JSON command
 * catalog, version output and usage errors by exit code and output stream. Help and version exit 0
 * on standard output, while a usage error exits 2 and prints the next step on standard error.
 */
using System.Text.Json;

namespace EvmeTec.Tests;

/// <summary>The operator CLI's help, catalog, version and usage errors, through the built program.</summary>
public sealed class CommandLineTests(Installation installation) : IClassFixture<Installation>
{
    /// <summary>
    /// No arguments prints the top-level tree, which lists support-bundle; a subcommand with --help
    /// prints its own options.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "support-bundle")]
    [InlineData(new[] { "device", "add", "--help" }, "--recipient-policy")]
    public void HelpPrintsTheCommandTree(string[] args, string expected)
    {
        var (code, output, _) = installation.Run(args);
        Assert.Equal(0, code);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void HelpInJsonModeIsTheCommandCatalog()
    {
        var (code, output, _) = installation.Run(["--help", "--json"]);
        Assert.Equal(0, code);
        using var catalog = JsonDocument.Parse(output);
        var commands = catalog.RootElement.GetProperty("commands").EnumerateArray().ToArray();
        // The catalog describes each command by path, effect profile and options; queue list is an
        // observe command that takes --json.
        var list = Assert.Single(commands, command => command.GetProperty("path").GetString() == "queue list");
        Assert.Equal("observe", list.GetProperty("effects").GetProperty("profile").GetString());
        Assert.Contains(list.GetProperty("options").EnumerateArray(), option => option.GetProperty("name").GetString() == "--json");
        Assert.Contains(commands, command => command.GetProperty("path").GetString() == "setup microsoft365");
        // A reversible mutation changes files and removes none.
        var add = Assert.Single(commands, command => command.GetProperty("path").GetString() == "device add").GetProperty("effects");
        Assert.Equal((true, false), (add.GetProperty("modifies_file").GetBoolean(), add.GetProperty("removes_file").GetBoolean()));
    }

    [Fact]
    public void VersionInJsonModeNamesTheProductAndLicensingIdentity()
    {
        var (code, output, _) = installation.Run(["version", "--json"]);
        Assert.Equal(0, code);
        using var version = JsonDocument.Parse(output);
        Assert.Equal("evmetec", version.RootElement.GetProperty("product").GetString());
        // The schema number is fixed at 6 here, so changing the version output's shape fails this
        // test.
        Assert.Equal(6, version.RootElement.GetProperty("schema").GetInt32());
        Assert.False(version.RootElement.GetProperty("licensing").GetProperty("IsConfigured").GetBoolean());
    }

    /// <summary>
    /// A missing required argument and a command meant only for the service both exit 2 with the
    /// way forward on standard error.
    /// </summary>
    [Theory]
    [InlineData(new[] { "queue", "show" }, "Next: evmetec queue show --help. Required arguments: MESSAGE_ID")]
    [InlineData(new[] { "run" }, "managed by Windows SCM")]
    public void UsageErrorsExitTwoWithTheNextStep(string[] args, string expected)
    {
        var (code, _, error) = installation.Run(args);
        Assert.Equal(2, code);
        Assert.Contains(expected, error);
    }
}
