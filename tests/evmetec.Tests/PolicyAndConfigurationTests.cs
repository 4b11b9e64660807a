using System.Net;
using EvmeTec.Operations;
using EvmeTec.Policy;

namespace EvmeTec.Tests;

public sealed class PolicyAndConfigurationTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("evmetec-policy-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private static DeviceRule Device(string source = "192.168.1.0/24", string sender = "scanner@example.com",
        SenderMode senderMode = SenderMode.Strict, RecipientPolicy policy = RecipientPolicy.SameDomainOnly, params string[] values) =>
        new("d1", "scanner", source, sender, senderMode, policy, new HashSet<string>(values, StringComparer.OrdinalIgnoreCase));

    [Fact]
    public void DefaultConfigurationPassesTheLimits() =>
        SetupConfiguration.ValidateLimits(AppConfiguration.Load(Path.Combine(folder, "config.json")));

    [Theory]
    [InlineData("192.168.1.0/24", "192.168.1.77", true)]
    [InlineData("10.0.0.5", "10.0.0.6", false)]
    [InlineData("10.0.0.0/33", "10.0.0.1", false)]
    public void SourceMatchesAnAddressOrCidr(string source, string address, bool allowed) =>
        Assert.Equal(allowed, DevicePolicy.SourceAllowed(Device(source), IPAddress.Parse(address)));

    [Fact]
    public void DisabledDeviceAllowsNoSource() =>
        Assert.False(DevicePolicy.SourceAllowed(Device() with { Enabled = false }, IPAddress.Parse("192.168.1.5")));

    [Theory]
    [InlineData(SenderMode.Strict, "scanner@example.com", "Scanner@Example.com", true)]
    [InlineData(SenderMode.Strict, "scanner@example.com", "other@example.com", false)]
    [InlineData(SenderMode.SameDomain, "scanner@example.com", "other@example.com", true)]
    [InlineData(SenderMode.SameDomain, "scanner@example.com", "other@example.org", false)]
    [InlineData(SenderMode.Strict, "", "relay@example.com", true)]
    [InlineData(SenderMode.Strict, "", "scanner@example.com", false)]
    public void SenderFollowsTheModeAndFallsBackToTheRelayMailbox(SenderMode mode, string allowedSender, string sender, bool allowed) =>
        Assert.Equal(allowed, DevicePolicy.SenderAllowed(Device(sender: allowedSender, senderMode: mode), sender, "relay@example.com"));

    [Theory]
    [InlineData(RecipientPolicy.SameDomainOnly, "ops@example.com", true)]
    [InlineData(RecipientPolicy.SameDomainOnly, "ops@partner.org", true)]
    [InlineData(RecipientPolicy.SameDomainOnly, "ops@other.org", false)]
    [InlineData(RecipientPolicy.ListedOnly, "ops@example.com", false)]
    [InlineData(RecipientPolicy.ListedOnly, "boss@other.org", true)]
    public void RecipientsFollowThePolicyAndTheListedValues(RecipientPolicy policy, string recipient, bool allowed) =>
        Assert.Equal(allowed, DevicePolicy.RecipientsAllowed(Device(policy: policy, values: ["partner.org", "boss@other.org"]), [recipient]));

    [Fact]
    public void MailboxesAreCanonicalized() =>
        Assert.Equal("ops@example.com", DevicePolicy.CanonicalizeMailbox(" Ops@Example.COM "));

    [Theory]
    [InlineData(null)]
    [InlineData("no-at-sign")]
    [InlineData("two@@example.com")]
    [InlineData("user@localhost")]
    [InlineData("user name@example.com")]
    [InlineData("user@-bad.example.com")]
    public void InvalidMailboxesAreRefused(string? mailbox)
    {
        Assert.False(DevicePolicy.IsValidMailbox(mailbox));
        Assert.Throws<ArgumentException>(() => DevicePolicy.CanonicalizeMailbox(mailbox));
    }

    [Fact]
    public void MalformedPasswordHashVerifiesNothing() =>
        Assert.False(DevicePolicy.VerifyPassword("correct horse", "plain-text"));

    [Fact]
    public void MalformedAdminCredentialIsRefused()
    {
        var path = Path.Combine(folder, "admin-token");
        File.WriteAllText(path, new string('a', 63) + "g");
        Assert.Throws<InvalidDataException>(() => AdminCredential.Read(path));
    }
}
