using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvmeTec.Policy;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

/// <summary>The device values the CLI gathers for "device add".</summary>
internal sealed record AdminDeviceInput(
    string Name,
    string Source,
    string Sender,
    string? Username,
    SenderMode SenderMode,
    RecipientPolicy RecipientPolicy,
    HashSet<string> Recipients,
    DeviceTlsMode? TlsMode);

internal sealed record AdminDeviceCreated(
    string id,
    string name,
    string smtpServer,
    int Port,
    string sender,
    string authentication,
    string sourceAllowed,
    string? generatedPassword);

internal static class AdminDeviceCreation
{
    // Letters and digits only, so the password can be typed into a device's front panel.
    private const string PasswordCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    internal static async Task<AdminDeviceCreated> CreateAsync(AppConfiguration configuration, QueueStore store,
        AdminDeviceInput input, CancellationToken cancellationToken)
    {
        var name = input.Name?.Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A device name is required.");
        var sender = DevicePolicy.CanonicalizeMailbox(input.Sender);
        // A recipient value is either a mailbox or a domain; a domain is checked as the domain
        // part of a mailbox, which is how RecipientsAllowed matches it.
        var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in input.Recipients ?? [])
        {
            var trimmed = value.Trim();
            recipients.Add(DevicePolicy.IsValidMailbox(trimmed) || DevicePolicy.IsValidMailbox("postmaster@" + trimmed)
                ? trimmed.ToLowerInvariant()
                : throw new ArgumentException("Invalid recipient or domain: " + value));
        }
        var username = string.IsNullOrWhiteSpace(input.Username) ? null : input.Username.Trim();
        var password = username is null ? null : RandomNumberGenerator.GetString(PasswordCharacters, 24);
        var source = input.Source?.Trim() ?? "";
        var device = new DeviceRule(Guid.NewGuid().ToString("D"), name, source, sender,
            input.SenderMode, input.RecipientPolicy, recipients)
        {
            Username = username,
            PasswordHash = password is null ? null : DevicePolicy.HashPassword(password),
            AuthMode = username is null ? DeviceAuthMode.LegacyIp : DeviceAuthMode.UsernamePassword,
            TlsMode = input.TlsMode ?? DeviceTlsMode.Optional
        };
        // The source must be an IPv4 address or CIDR range that SourceAllowed can match: a rule
        // that does not even admit its own network address would admit nothing.
        if (!IPAddress.TryParse(source.Split('/')[0], out var network) || network.AddressFamily != AddressFamily.InterNetwork
            || !DevicePolicy.SourceAllowed(device, network))
            throw new ArgumentException("--source must be an IPv4 address or CIDR range, for example 192.168.1.20 or 192.168.1.0/24.");
        await store.AddDeviceAsync(device, cancellationToken);
        return new AdminDeviceCreated(device.Id, device.Name, configuration.Smtp.ListenAddress, configuration.Smtp.Port,
            sender, username is null ? "none (source address only)" : "SMTP AUTH as " + username, source, password);
    }
}
