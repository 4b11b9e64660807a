/*
 * Drives SmtpIngress through raw SMTP dialogues over loopback TCP and checks both the reply text
 * and what the QueueStore recorded. Each test starts with a fresh temporary root and an
 * initialized store from InitializeAsync, adds device rules built by Scanner or Copier, then calls
 * StartAsync, which creates the ingress and returns its bound port. Dialogue connects to that
 * port, writes one command line at a time and reads a whole multi-line reply, swapping in an
 * SslStream after STARTTLS. DisposeAsync shuts the ingress down, disposes the HTTP client and
 * removes the root.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EvmeTec.Identity;
using EvmeTec.Operations;
using EvmeTec.Policy;
using EvmeTec.Smtp;
using EvmeTec.Storage;

namespace EvmeTec.Tests;

/// <summary>
/// Real SMTP sessions against SmtpIngress on an ephemeral loopback port, with devices in a real
/// QueueStore. These tests write no licence state, so the relay is unlicensed: every dialogue that
/// reaches DATA is refused there, except through the crash harness, which licenses its own root.
/// </summary>
public sealed class SmtpIntakeTests : IAsyncLifetime
{
    /// <summary>
    /// The GUID in "N" format gives each test instance its own directory, so no two tests share a
    /// database or spool.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "evmetec-smtp-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient licenseHttp = new();
    /// <summary>
    /// Assigned in InitializeAsync, which runs before each test, so the null-forgiving default is
    /// never read by a test body.
    /// </summary>
    private QueueStore store = null!;
    /// <summary>
    /// Stays null when a test never calls StartAsync, which is why DisposeAsync checks it.
    /// </summary>
    private SmtpIngress? ingress;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(root);
        store = new QueueStore(Path.Combine(root, "state.db"), readOnly: false);
        await store.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        // The ingress goes first so nothing it runs is still active when the root is removed.
        if (ingress is not null) await ingress.DisposeAsync();
        licenseHttp.Dispose();
        // DirectoryNotFoundException derives from IOException, so a missing or locked directory is
        // ignored rather than failing a test that already passed.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Port 2525 is set here, but tests read the real port from BoundEndpoint after an
    /// ephemeral-port start.
    /// </summary>
    private AppConfiguration Configuration(int maxConnections = 8, int maxRecipients = 100, bool plaintextAuth = false) => new()
    {
        StorageRoot = root,
        Smtp = new() { ListenAddress = "127.0.0.1", Port = 2525, MaxConnections = maxConnections, MaxRecipients = maxRecipients, AllowPlaintextAuth = plaintextAuth },
        Microsoft365 = new() { RelayMailbox = "relay@example.com" }
    };

    /// <summary>
    /// Passing a certificate selects the other constructor, so availableDiskBytes has no effect
    /// then. Otherwise the disk delegate ignores its argument and reports the given size, or 100 ×
    /// 1024³ = 107,374,182,400 bytes by default.
    /// </summary>
    private async Task<int> StartAsync(AppConfiguration configuration, long? availableDiskBytes = null, X509Certificate2? certificate = null)
    {
        var license = new LicenseService(licenseHttp, configuration);
        ingress = certificate is not null ? new SmtpIngress(configuration, store, license, certificate)
            : new SmtpIngress(configuration, store, license, _ => availableDiskBytes ?? 100L * 1024 * 1024 * 1024);
        await ingress.StartOnEphemeralPortAsync(CancellationToken.None);
        return ingress.BoundEndpoint!.Port;
    }

    private static DeviceRule Scanner(string source = "127.0.0.1/32", DeviceTlsMode tls = DeviceTlsMode.Optional) =>
        new("scanner", "Scanner", source, "scanner@example.com", SenderMode.Strict, RecipientPolicy.SameDomainOnly,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)) { TlsMode = tls };

    private static DeviceRule Copier(string id, string username, string password) =>
        new(id, id, "127.0.0.1/32", "copier@example.com", SenderMode.Strict, RecipientPolicy.ListedOnly,
            new HashSet<string>(["partner.example"], StringComparer.OrdinalIgnoreCase))
        {
            Username = username,
            PasswordHash = DevicePolicy.HashPassword(password),
            AuthMode = DeviceAuthMode.UsernamePassword
        };

    [Fact]
    public async Task UnlicensedRelayRefusesDataForAnAllowedDeviceAndPersistsNothing()
    {
        await store.AddDeviceAsync(Scanner());
        await using var smtp = await Dialogue.OpenAsync(await StartAsync(Configuration()));
        Assert.StartsWith("250", await smtp.SendAsync("EHLO scanner.local"));
        Assert.StartsWith("250", await smtp.SendAsync("MAIL FROM:<scanner@example.com>"));
        Assert.StartsWith("250", await smtp.SendAsync("RCPT TO:<ops@example.com>"));
        Assert.StartsWith("354", await smtp.SendAsync("DATA"));
        var reply = await smtp.SendAsync("Subject: scan\r\n\r\nscan attached\r\n.");

        Assert.Equal("451 4.7.0 licence does not permit new submissions", reply);
        // Zero totals show the refused DATA counted nothing against spool capacity.
        Assert.Equal((0L, 0L), await store.GetSpoolCapacityTotalsAsync());
        var payloads = Path.Combine(root, "spool", "root");
        // Passes whether the payload directory was never created or exists but is empty.
        Assert.False(Directory.Exists(payloads) && Directory.EnumerateFiles(payloads).Any());
    }

    [Fact]
    public async Task LicensedRelayAnswers250OnlyForAMessageQueuedDurably()
    {
        // The first commit's harness adds its scanner device and licence under the given root.
        using var installation = new Installation();
        using var harness = installation.Start("evmetec.dll", ["__crash-harness", "smtp", root, "never"], new() { ["EVMETEC_CRASH_TEST"] = "1" });
        // The harness's first stdout line ends with its port, so the last space-separated token is
        // parsed.
        var port = int.Parse((await harness.StandardOutput.ReadLineAsync())!.Split(' ')[^1]);
        var reply = "";
        await using (var smtp = await Dialogue.OpenAsync(port))
            foreach (var line in new[] { "EHLO scanner.local", "MAIL FROM:<scanner@example.com>", "RCPT TO:<ops@example.com>", "DATA", "Subject: scan\r\n\r\nscan\r\n." })
                reply = await smtp.SendAsync(line);
        // The process is killed before any assertion, so the queue row and .eml file checked below
        // must already have been on disk when 250 was sent.
        harness.Kill(entireProcessTree: true);
        await harness.WaitForExitAsync();

        Assert.StartsWith("250 2.0.0 queued as ", reply);
        // For example "250 2.0.0 queued as abc" yields the id "abc".
        var id = reply["250 2.0.0 queued as ".Length..];
        Assert.Equal("queued", (await store.GetQueueAsync(id))?.State);
        Assert.True(File.Exists(Path.Combine(root, "spool", "root", id + ".eml")));
    }

    [Theory]
    [InlineData("10.20.30.40/32", DeviceTlsMode.Optional, 100L << 30, "scanner@example.com", "550 5.7.1 source not authorized")]
    [InlineData("127.0.0.0/8", DeviceTlsMode.Optional, 100L << 30, "intruder@example.com", "553 5.7.1 sender not authorized")]
    [InlineData("127.0.0.1/32", DeviceTlsMode.Required, 100L << 30, "scanner@example.com", "550 5.7.1 TLS required")]
    [InlineData("127.0.0.1/32", DeviceTlsMode.Optional, 100L << 20, "scanner@example.com", "452 4.3.1 insufficient system storage")]
    public async Task SenderStageRefusalsSayWhy(string source, DeviceTlsMode tls, long availableDiskBytes, string sender, string expected)
    {
        await store.AddDeviceAsync(Scanner(source, tls));
        await using var smtp = await Dialogue.OpenAsync(await StartAsync(Configuration(), availableDiskBytes));
        await smtp.SendAsync("EHLO scanner.local");
        // SmtpServer appends how many more failed commands the session may make.
        Assert.StartsWith(expected + ",", await smtp.SendAsync($"MAIL FROM:<{sender}>"));
    }

    [Fact]
    public async Task RecipientsOutsidePolicyAndBeyondTheLimitAreRefused()
    {
        await store.AddDeviceAsync(Scanner());
        // With a limit of 2, the refused elsewhere.example recipient is not counted: a and b are
        // accepted after it, and c as the third would-be recipient is refused.
        await using var smtp = await Dialogue.OpenAsync(await StartAsync(Configuration(maxRecipients: 2)));
        await smtp.SendAsync("EHLO scanner.local");
        Assert.StartsWith("250", await smtp.SendAsync("MAIL FROM:<scanner@example.com>"));
        Assert.StartsWith("550 5.7.1 recipient policy denied,", await smtp.SendAsync("RCPT TO:<someone@elsewhere.example>"));
        Assert.StartsWith("250", await smtp.SendAsync("RCPT TO:<a@example.com>"));
        Assert.StartsWith("250", await smtp.SendAsync("RCPT TO:<b@example.com>"));
        Assert.StartsWith("550", await smtp.SendAsync("RCPT TO:<c@example.com>"));
        // A new transaction has its own recipient count.
        await smtp.SendAsync("RSET");
        Assert.StartsWith("250", await smtp.SendAsync("MAIL FROM:<scanner@example.com>"));
        Assert.StartsWith("250", await smtp.SendAsync("RCPT TO:<c@example.com>"));
    }

    [Fact]
    public async Task UsernameDeviceNeedsItsOwnPasswordOverStartTls()
    {
        await store.AddDeviceAsync(Copier("copier", "copier", "correct horse"));
        await store.AddDeviceAsync(Copier("plotter", "plotter", "battery staple"));
        using var certificate = CertificateManager.CreateLocalCertificate("localhost", "1.3.6.1.5.5.7.3.1");
        var port = await StartAsync(Configuration(), certificate: certificate);

        await using (var smtp = await Dialogue.OpenAsync(port))
        {
            // Without AllowPlaintextAuth, AUTH is offered only after STARTTLS.
            Assert.DoesNotContain("AUTH", await smtp.SendAsync("EHLO copier.local", allLines: true));
            // Unauthenticated sessions are matched against legacy IP devices only, so a username
            // device without AUTH is refused as an unknown device.
            Assert.StartsWith("550 5.7.1", await smtp.SendAsync("MAIL FROM:<copier@example.com>"));
        }
        await using (var smtp = await Dialogue.OpenAsync(port))
        {
            await smtp.SendAsync("EHLO copier.local");
            await smtp.StartTlsAsync();
            Assert.StartsWith("535", await smtp.SendAsync("AUTH PLAIN " + Plain("copier", "wrong")));
        }
        // Only the copier device has a failure row, with a count of 1; the plotter device was
        // never tried.
        var failure = Assert.Single(await store.GetFailedAuthenticationsAsync());
        Assert.Equal(("copier", 1L), (failure.DeviceId, failure.Count));

        await using (var smtp = await Dialogue.OpenAsync(port))
        {
            await smtp.SendAsync("EHLO copier.local");
            await smtp.StartTlsAsync();
            // The same device in a fresh session succeeds once it authenticates with its own
            // password after STARTTLS.
            Assert.StartsWith("235", await smtp.SendAsync("AUTH PLAIN " + Plain("copier", "correct horse")));
            Assert.StartsWith("250", await smtp.SendAsync("MAIL FROM:<copier@example.com>"));
            Assert.StartsWith("550 5.7.1 recipient policy denied,", await smtp.SendAsync("RCPT TO:<ops@example.com>"));
            Assert.StartsWith("250", await smtp.SendAsync("RCPT TO:<desk@partner.example>"));
        }
    }

    [Fact]
    public async Task PlaintextAuthIsAcceptedWhenAllowed()
    {
        await store.AddDeviceAsync(Copier("copier", "copier", "correct horse"));
        await using var smtp = await Dialogue.OpenAsync(await StartAsync(Configuration(plaintextAuth: true)));
        Assert.Contains("AUTH", await smtp.SendAsync("EHLO copier.local", allLines: true));
        Assert.StartsWith("235", await smtp.SendAsync("AUTH PLAIN " + Plain("copier", "correct horse")));
        Assert.StartsWith("250", await smtp.SendAsync("MAIL FROM:<copier@example.com>"));
    }

    [Fact]
    public async Task SessionsBeyondTheConnectionLimitGet421()
    {
        // One slot means the second connection is over the limit while the first is still open.
        var port = await StartAsync(Configuration(maxConnections: 1));
        await using var first = await Dialogue.OpenAsync(port);
        await using var second = await Dialogue.OpenAsync(port, expectGreeting: false);
        Assert.Equal("421 4.3.2 evmetec connection limit reached", await second.ReadReplyAsync());
        // The refused session held no slot, so the first one keeps working.
        Assert.StartsWith("250", await first.SendAsync("NOOP"));
    }

    /// <summary>
    /// AUTH PLAIN takes an empty authorization identity, then user and password each preceded by a
    /// NUL, base64-encoded; "copier"/"wrong" encodes "\0copier\0wrong".
    /// </summary>
    private static string Plain(string user, string password) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password));

    /// <summary>A line-by-line SMTP client over a socket, upgraded in place by STARTTLS.</summary>
    private sealed class Dialogue : IAsyncDisposable
    {
        private readonly TcpClient client;
        /// <summary>
        /// Both stream and reader are replaced by StartTlsAsync, so they cannot be readonly.
        /// </summary>
        private Stream stream;
        private StreamReader reader;

        private Dialogue(TcpClient client)
        {
            this.client = client;
            stream = client.GetStream();
            reader = new StreamReader(stream, Encoding.ASCII);
        }

        public static async Task<Dialogue> OpenAsync(int port, bool expectGreeting = true)
        {
            var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            var dialogue = new Dialogue(client);
            // The over-limit session receives 421 as its first line instead of a 220 greeting, so
            // the caller reads it itself.
            if (expectGreeting) Assert.StartsWith("220", await dialogue.ReadReplyAsync());
            return dialogue;
        }

        /// <summary>The last line of the reply, or all of its lines when asked.</summary>
        public async Task<string> ReadReplyAsync(bool allLines = false)
        {
            // Each reply gets 30 seconds, so a server that never answers cancels the read instead
            // of hanging the test run.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var lines = new List<string>();
            // A line such as "250-AUTH PLAIN" has '-' in its fourth character and continues the
            // reply; "250 OK" ends it. A line of three characters or fewer also ends it, and a
            // closed connection throws instead of returning null.
            do lines.Add(await reader.ReadLineAsync(timeout.Token) ?? throw new EndOfStreamException("connection closed"));
            while (lines[^1].Length > 3 && lines[^1][3] == '-');
            return allLines ? string.Join("\n", lines) : lines[^1];
        }

        public async Task<string> SendAsync(string line, bool allLines = false)
        {
            // Each command is terminated with CRLF; a DATA body passed as one string ends with a
            // lone "." line that closes the message.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"));
            await stream.FlushAsync();
            return await ReadReplyAsync(allLines);
        }

        public async Task StartTlsAsync()
        {
            // The server must answer 220 before the client begins the handshake on the same
            // socket.
            Assert.StartsWith("220", await SendAsync("STARTTLS"));
            // The test certificate is self-signed, so the client trusts it explicitly.
            var tls = new SslStream(stream, leaveInnerStreamOpen: false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync("localhost");
            stream = tls;
            // The old reader wraps the raw stream and would bypass TLS, so a new one reads through
            // the encrypted stream.
            reader = new StreamReader(tls, Encoding.ASCII);
            // SMTP requires a fresh EHLO after STARTTLS, and its reply is where AUTH may now be
            // offered.
            Assert.StartsWith("250", await SendAsync("EHLO again.local"));
        }

        public async ValueTask DisposeAsync()
        {
            // After STARTTLS this is the SslStream, which also closes the network stream; the
            // client is disposed afterwards to release the socket.
            await stream.DisposeAsync();
            client.Dispose();
        }
    }
}
