using System.CommandLine;

namespace EvmeTec.Operations;

/// <summary>
/// The operator command tree. Program and DeviceSetupInput read option values by these names, so
/// a name changed here must change there too.
/// </summary>
public static class OperatorCommandLine
{
    public static RootCommand Create()
    {
        // The --json option is recursive, so it is accepted after any subcommand.
        return new RootCommand("evmetec: SMTP relay from local devices to Microsoft 365.")
        {
            new Option<bool>("--json") { Description = "Write machine-readable JSON.", Recursive = true },
            new Command("version", "Show the product version and licensing identity."),
            new Command("status", "Show the service state and queue health."),
            new Command("logs", "Show retained structured log events.")
            {
                new Option<string>("--since") { Description = "Only events newer than this age, such as 30m, 2h or 1d." },
                new Option<string>("--tail") { Description = "At most this many events (1 to 500)." },
                new Option<string>("--message") { Description = "Only events of this message UUID." }
            },
            new Command("queue", "Inspect and manage queued messages.")
            {
                new Command("list", "List queued messages.")
                {
                    // --limit and --state are plain strings, so the parser does not enforce the 1
                    // to 1000 range; AdminClient never asks the server for more than 1000 per
                    // page.
                    new Option<string>("--state") { Description = "Only messages in this state: queued, retry, sending or dead." },
                    new Option<string>("--limit") { Description = "At most this many messages (1 to 1000)." }
                },
                new Command("show", "Show one queued message.") { MessageId() },
                new Command("retry", "Retry one dead or retry message now.") { MessageId() },
                new Command("retry-all", "Retry every eligible failed message.") { Yes() },
                new Command("delete", "Delete a dead message and its payload.") { MessageId(), Yes() }
            },
            new Command("device", "Manage the devices allowed to submit mail.")
            {
                new Command("add", "Add a device.")
                {
                    // No device option is required at parse time; DeviceSetupInput reads them by
                    // these names.
                    new Option<string>("--name") { Description = "Device name." },
                    new Option<string>("--source") { Description = "Device IPv4 address or CIDR range." },
                    new Option<string>("--sender") { Description = "Allowed envelope sender (default: the relay mailbox)." },
                    new Option<string>("--username") { Description = "Require SMTP AUTH with this username; a password is generated." },
                    new Option<string>("--sender-mode") { Description = "Sender check: Strict or SameDomain." },
                    new Option<string>("--recipient-policy") { Description = "Recipient policy: SameDomainOnly or ListedOnly." },
                    new Option<string[]>("--recipient") { Description = "Allowed recipient mailbox (repeatable).", AllowMultipleArgumentsPerToken = true },
                    new Option<string[]>("--domain") { Description = "Allowed recipient domain (repeatable).", AllowMultipleArgumentsPerToken = true },
                    new Option<string>("--tls") { Description = "TLS mode: Disabled, Optional or Required." }
                },
                new Command("list", "List devices."),
                new Command("show", "Show one device.") { DeviceId() },
                new Command("disable", "Disable a device.") { DeviceId() },
                new Command("remove", "Remove a device.") { DeviceId() }
            },
            Diagnostics(),
            new Command("doctor", "Check the relay's health.")
            {
                new Option<bool>("--live") { Description = "Also probe Microsoft 365 and the licence server." }
            },
            new Command("license", "Manage the product licence.")
            {
                new Command("activate", "Activate a licence key (read from a hidden prompt or stdin).")
                {
                    // Without --stdin the key comes from a hidden prompt.
                    new Option<bool>("--stdin") { Description = "Read the key from standard input." }
                },
                new Command("status", "Show the licence state.")
            },
            new Command("certificate", "Manage the Microsoft 365 identity certificate.")
            {
                new Command("status", "Show the active certificate."),
                new Command("rotate", "Create an overlapping certificate, or activate one.")
                {
                    new Option<string>("--activate") { Description = "Activate the certificate with this thumbprint." }
                }
            },
            new Command("test", "Run a delivery test.")
            {
                new Command("microsoft365", "Send a test message directly through Microsoft Graph.")
                {
                    // Required makes the parse fail when --to is missing, before any request is
                    // sent.
                    new Option<string>("--to") { Description = "Recipient mailbox.", Required = true }
                }
            },
            new Command("support-bundle", "Create a redacted support bundle.")
            {
                new Command("create", "Write the support bundle zip.")
            },
            Setup()
        };
    }

    /// <summary>
    /// Each call builds a new argument, so every subcommand holds its own instance.
    /// </summary>
    private static Argument<string> MessageId() => new("MESSAGE_ID") { Description = "Message UUID." };

    private static Argument<string> DeviceId() => new("DEVICE_ID") { Description = "Device id." };

    private static Option<bool> Yes() => new("--yes") { Description = "Confirm without a prompt." };

    /// <summary>A bare "diagnostics" means status, so the command parses without a subcommand.</summary>
    private static Command Diagnostics()
    {
        var diagnostics = new Command("diagnostics", "Show or change diagnostic mode (email addresses in logs for one hour).")
        {
            new Command("enable", "Enable diagnostic mode for one hour."),
            new Command("disable", "Disable diagnostic mode."),
            new Command("status", "Show diagnostic mode.")
        };
        // The action only returns exit code 0; it exists so a bare "diagnostics" is a valid
        // command.
        diagnostics.SetAction(_ => 0);
        return diagnostics;
    }

    /// <summary>A bare "setup" configures the host, so the command parses without a subcommand.</summary>
    private static Command Setup()
    {
        var setup = new Command("setup", "Configure the SMTP listener, limits and identity certificate.");
        // The options are generated from SetupConfiguration.SupportedOptions, so a key added there
        // becomes a "--key" string option here.
        foreach (var option in SetupConfiguration.SupportedOptions)
            setup.Options.Add(new Option<string>("--" + option) { Description = "Setup value for " + option + "." });
        setup.Subcommands.Add(new Command("microsoft365", "Provision the Microsoft 365 application and prove its mailbox scope.")
        {
            new Option<string>("--mailbox") { Description = "Relay mailbox." },
            new Option<string>("--out-of-scope") { Description = "A different mailbox that must be denied." },
            new Option<string>("--tenant") { Description = "Microsoft 365 tenant ID or domain." }
        });
        setup.SetAction(_ => 0);
        return setup;
    }
}
