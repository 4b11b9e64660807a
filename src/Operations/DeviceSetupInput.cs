/*
 * Builds the input for adding a device from command-line options, prompting on the given reader
 * for required values that were not supplied when the session is interactive. The string-array
 * overload parses the arguments as the device add subcommand and hands the parse result to the
 * second overload. That overload reads each option and fills any gaps through Required. Without
 * interaction, a missing name or source throws, while a missing sender falls back to the relay
 * mailbox.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using EvmeTec.Policy;

namespace EvmeTec.Operations;

public static class DeviceSetupInput
{
    internal static AdminDeviceInput Gather(
        string[] arguments,
        string relayMailbox,
        TextReader input,
        TextWriter output,
        bool interactive)
    {
        var root = OperatorCommandLine.Create();
        // The arguments are prefixed with the subcommand path, so only option arguments are
        // expected from the caller, and any parse error is reported as a single exception.
        var parsed = root.Parse(["device", "add", .. arguments]);
        return parsed.Errors.Count == 0
            ? Gather(parsed, relayMailbox, input, output, interactive)
            : throw new ArgumentException("Invalid device options. Next: evmetec device add --help");
    }

    internal static AdminDeviceInput Gather(
        ParseResult parsed,
        string relayMailbox,
        TextReader input,
        TextWriter output,
        bool interactive)
    {

        string? Supplied(string key)
        {
            // Returns null when the option was not given, which is how Required and Mode detect a
            // value that is still missing.
            return parsed.GetValue<string>($"--{key}");
        }

        // Parsing ignores case, and the result must also be a defined member. A numeric string
        // such as "7", which TryParse accepts, therefore throws unless it matches a member.
        T Mode<T>(string key, T fallback) where T : struct, Enum
        {
            var value = Supplied(key);
            return value is null
                ? fallback
                : Enum.TryParse<T>(value, true, out var parsedMode) && Enum.IsDefined(parsedMode)
                    ? parsedMode
                    : throw new ArgumentException($"Invalid --{key} mode.");
        }

        var name = Required(
            Supplied("name"),
            "name",
            "Device name: ",
            input,
            output,
            interactive);
        var source = Required(
            Supplied("source"),
            "source",
            "Device IPv4 address or CIDR: ",
            input,
            output,
            interactive);
        // The relay mailbox is shown in the prompt and is used both for an empty interactive
        // answer and when input is noninteractive.
        var sender = Required(
            Supplied("sender"),
            "sender",
            $"Allowed sender [{relayMailbox}]: ",
            input,
            output,
            interactive,
            relayMailbox);
        var recipients = (parsed.GetValue<string[]>("--recipient") ?? [])
            .Concat(parsed.GetValue<string[]>("--domain") ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When --tls is absent, the TLS mode stays null. Mode is only called when the option is
        // present, so its Optional fallback is not reached there.
        return new AdminDeviceInput(
            name,
            source,
            sender,
            Supplied("username"),
            Mode("sender-mode", SenderMode.Strict),
            Mode("recipient-policy", RecipientPolicy.SameDomainOnly),
            recipients,
            Supplied("tls") is null
                ? null
                : Mode("tls", DeviceTlsMode.Optional));
    }

    /// <summary>
    /// A supplied value wins and is trimmed, so "  lobby " becomes "lobby". Otherwise a
    /// noninteractive call returns the default or throws. An interactive call prompts once, and a
    /// blank answer falls back to the default or throws. The default is returned without trimming.
    /// </summary>
    public static string Required(
        string? supplied,
        string option,
        string prompt,
        TextReader input,
        TextWriter output,
        bool interactive,
        string? defaultValue = null)
    {
        if (!string.IsNullOrWhiteSpace(supplied)) return supplied.Trim();
        if (!interactive)
            return string.IsNullOrWhiteSpace(defaultValue)
                ? throw new ArgumentException($"--{option} is required when input is noninteractive.")
                : defaultValue;
        output.Write(prompt);
        var value = input.ReadLine();
        return string.IsNullOrWhiteSpace(value)
            ? string.IsNullOrWhiteSpace(defaultValue)
                ? throw new ArgumentException($"--{option} is required.")
                : defaultValue
            : value.Trim();
    }
}
