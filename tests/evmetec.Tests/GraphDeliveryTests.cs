/*
 * Sends MIME through GraphTransport to GraphStandIn and checks what arrives there, then runs
 * QueueDispatcher over a QueueStore and checks the queue state it leaves. xUnit builds a new
 * instance per test, so each test has its own temporary root and its own GraphStandIn, and Dispose
 * removes the root. Graph.Fail sets a rule that makes matching requests fail with a given status,
 * and Sent and Requests record what reached Graph. RunDispatcherAsync polls a condition every 25
 * milliseconds and stops the dispatcher once it holds, failing after 20 seconds.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using EvmeTec.Graph;
using EvmeTec.Storage;
using EvmeTec.Stubs;

namespace EvmeTec.Tests;

/// <summary>
/// Microsoft 365 delivery: GraphTransport's MIME and draft submissions against the Graph stand-in,
/// and the queue dispatcher from a durable queue to Graph and back to the queue state.
/// </summary>
public sealed class GraphDeliveryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "evmetec-graph-" + Guid.NewGuid().ToString("N"));
    private readonly GraphStandIn graph = new();

    public void Dispose()
    {
        // A test that never creates the root gets DirectoryNotFoundException, which is an
        // IOException and is ignored.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// The token callback ignores its four arguments and always returns the same token, so no real
    /// sign-in takes place.
    /// </summary>
    private GraphTransport Transport(HttpMessageHandler? handler = null) =>
        new(new HttpClient(handler ?? graph), "https://graph.test", (_, _, _, _) => Task.FromResult("test-token"));

    private static MemoryStream Mime(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The stream's own length is passed as the message size, and the root serves as the protected
    /// temporary directory for spooled parts.
    /// </summary>
    private Task<DeliveryResult> SendAsync(Stream mime, IReadOnlyList<string>? recipients = null, HttpMessageHandler? handler = null) =>
        Transport(handler).SendAsync("tenant", "client", "relay@example.com", "thumbprint", mime, mime.Length,
            protectedTemporaryDirectory: root, envelopeRecipients: recipients);

    /// <summary>
    /// The header To and Cc addresses are removed and the envelope recipients are sent as Bcc only.
    /// </summary>
    [Fact]
    public async Task SmallMessageArrivesAsMimeWithEnvelopeRecipientsInBcc()
    {
        using var mime = Mime("From: scanner@example.com\r\nTo: header@example.com\r\nCc: copy@example.com\r\nSubject: scan\r\n\r\nscanned page\r\n");

        var result = await SendAsync(mime, ["ops@example.com", "desk@example.com"]);

        Assert.Equal(DeliveryResultKind.Accepted, result.Kind);
        var delivery = Assert.Single(graph.Sent);
        Assert.Equal("relay@example.com", delivery.Mailbox);
        var message = MimeMessage.Load(new MemoryStream(delivery.Mime!));
        Assert.Empty(message.To);
        Assert.Empty(message.Cc);
        Assert.Equal(["ops@example.com", "desk@example.com"], message.Bcc.Mailboxes.Select(mailbox => mailbox.Address));
        Assert.Equal("scanned page", message.TextBody?.Trim());
    }

    [Fact]
    public async Task LargeMessageArrivesAsDraftWithChunkedUploadReplacingAnExpiredSession()
    {
        // The 200,000 byte attachment travels inside the draft, while the 5,000,000 byte one goes
        // through an upload session.
        var small = RandomBytes(200_000);
        var large = RandomBytes(5_000_000);
        var builder = new BodyBuilder { TextBody = "two scans" };
        builder.Attachments.Add("small.pdf", small, new ContentType("application", "pdf"));
        builder.Attachments.Add("large.pdf", large, new ContentType("application", "pdf"));
        var source = new MimeMessage { Subject = "scans", Body = builder.ToMessageBody() };
        source.From.Add(MailboxAddress.Parse("scanner@example.com"));
        source.To.Add(MailboxAddress.Parse("header@example.com"));
        using var mime = new MemoryStream();
        source.WriteTo(mime);
        // The second chunk of the first session finds it expired; a new session starts again at 0.
        var chunks = 0;
        // The counter rises only on PUT requests, so the second chunk of the first session gets
        // 404; the transport then opens a new session and uploads again from byte 0.
        graph.Fail(request => request.Method == HttpMethod.Put && ++chunks == 2, HttpStatusCode.NotFound);

        var result = await SendAsync(mime, ["ops@example.com"]);

        Assert.Equal(DeliveryResultKind.Accepted, result.Kind);
        var delivery = Assert.Single(graph.Sent);
        Assert.Null(delivery.Mime);
        Assert.Equal("two scans", delivery.Message!["body"]!["content"]!.GetValue<string>().Trim());
        Assert.Equal("ops@example.com", delivery.Message["bccRecipients"]![0]!["emailAddress"]!["address"]!.GetValue<string>());
        Assert.Empty(delivery.Message["toRecipients"]!.AsArray());
        Assert.Equal(small, Assert.Single(delivery.Attachments, attachment => attachment.Name == "small.pdf" && !attachment.Uploaded).Content);
        Assert.Equal(large, Assert.Single(delivery.Attachments, attachment => attachment.Name == "large.pdf" && attachment.Uploaded).Content);
        Assert.Equal(2, graph.Requests.Count(request => request.Uri.AbsolutePath.EndsWith("/createUploadSession")));
        // 5,000,000 bytes split at 3,932,160 give two PUTs per session, and two sessions give
        // four.
        Assert.Equal(["bytes 0-3932159/5000000", "bytes 3932160-4999999/5000000", "bytes 0-3932159/5000000", "bytes 3932160-4999999/5000000"],
            graph.Requests.Where(request => request.Method == HttpMethod.Put).Select(request => request.ContentRange));
        // Chunk uploads must carry no bearer token.
        Assert.DoesNotContain(graph.Requests, request => request.Method == HttpMethod.Put && request.Authorized);
        Assert.Equal(0, graph.OpenDrafts);
    }

    [Fact]
    public async Task ThrottledSubmissionRetriesAfterTheDelayGraphAsks()
    {
        // A 429 with a 30 second delay is reported back as a retry carrying that delay rather than
        // waited out inside the call.
        graph.Fail(GraphStandIn.On(HttpMethod.Post, "/sendMail"), HttpStatusCode.TooManyRequests, TimeSpan.FromSeconds(30));
        using var mime = Mime("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\nscan\r\n");

        var result = await SendAsync(mime);

        Assert.Equal((DeliveryResultKind.Retry, "429", TimeSpan.FromSeconds(30)), (result.Kind, result.Code, result.RetryAfter));
        Assert.Empty(graph.Sent);
    }

    [Fact]
    public async Task NameResolutionFailureRetriesWithoutExposingTheException()
    {
        using var mime = Mime("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\nscan\r\n");

        // The exception message holds a recipient address, which the result's detail must leave
        // out.
        var result = await SendAsync(mime, handler: new ThrowingHandler(
            new HttpRequestException(HttpRequestError.NameResolutionError, "graph.test ops@example.com")));

        Assert.Equal(DeliveryResultKind.Retry, result.Kind);
        Assert.Equal("dns", result.Code);
        Assert.DoesNotContain("ops@example.com", result.Detail);
    }

    [Fact]
    public async Task DispatcherDeliversAQueuedMessageEndToEnd()
    {
        var (store, id) = await QueueAsync("From: scanner@example.com\r\nTo: header@example.com\r\n\r\nqueued scan\r\n");

        // Done once the queue holds no messages; delivery removes the entry and its payload file
        // and records when Microsoft accepted it.
        await RunDispatcherAsync(store, Configuration(), async () => (await store.GetQueueTotalsAsync()).Messages == 0);

        var message = MimeMessage.Load(new MemoryStream(Assert.Single(graph.Sent).Mime!));
        Assert.Equal("ops@example.com", Assert.Single(message.Bcc.Mailboxes).Address);
        Assert.Null(await store.GetQueueAsync(id));
        Assert.NotNull((await store.GetQueueHealthAsync()).LastMicrosoftAcceptedAt);
        Assert.False(File.Exists(store.PayloadPath(id)));
    }

    /// <summary>
    /// A 503 within a 72 hour window stays retry, a 400 is dead at once, a 503 with a zero hour
    /// window is dead, and a 403 stays retry and pauses the dispatcher.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 72, "retry", "503", false)]
    [InlineData(HttpStatusCode.BadRequest, 72, "dead", "400", false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, 0, "dead", "503", false)]
    [InlineData(HttpStatusCode.Forbidden, 72, "retry", "403", true)]
    public async Task DispatcherRecordsTheOutcomeOfAFailedSubmission(HttpStatusCode status, int retryWindowHours, string state, string code, bool paused)
    {
        graph.Fail(GraphStandIn.On(HttpMethod.Post, "/sendMail"), status);
        var (store, id) = await QueueAsync("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\nscan\r\n");
        var configuration = Configuration();
        configuration.Queue.RetryWindowHours = retryWindowHours;
        QueueEntry? entry = null;

        // The condition saves the entry it read so the assertions check the state that ended the
        // wait.
        var dispatcher = await RunDispatcherAsync(store, configuration, async () => (entry = await store.GetQueueAsync(id))?.State is "retry" or "dead");

        Assert.Equal(state, entry!.State);
        Assert.Equal(code, entry.LastErrorCode);
        // Only a retry has its next attempt in the future.
        Assert.Equal(state == "retry", entry.NextAttemptAt > DateTimeOffset.UtcNow);
        Assert.Equal(paused, dispatcher.PausedBy is not null);
        Assert.Empty(graph.Sent);
    }

    [Fact]
    public async Task DispatcherTurnsAwayALargeMessageWhileLargeMessagesAreDisabled()
    {
        // A 3,200,000 character body is turned away as dead before any request reaches Graph.
        var (store, id) = await QueueAsync("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\n" + new string('x', 3_200_000) + "\r\n");
        QueueEntry? entry = null;

        await RunDispatcherAsync(store, Configuration(), async () => (entry = await store.GetQueueAsync(id))?.State == "dead");

        Assert.Equal("large-messages-disabled", entry!.LastErrorCode);
        Assert.Empty(graph.Requests);
    }

    [Fact]
    public async Task DispatcherStaysPausedWhileAuthorizationIsNotReady()
    {
        var (store, id) = await QueueAsync("From: scanner@example.com\r\nTo: ops@example.com\r\n\r\nscan\r\n");
        var configuration = Configuration();
        configuration.Microsoft365.AuthorizationState = "authorization_pending";
        var polls = 0;

        // Twenty polls of roughly 25 milliseconds let the dispatcher run a while; the message must
        // still be queued and Graph untouched.
        await RunDispatcherAsync(store, configuration, () => Task.FromResult(++polls == 20));

        Assert.Empty(graph.Requests);
        Assert.Equal("queued", (await store.GetQueueAsync(id))!.State);
    }

    /// <summary>
    /// The store and its spool both sit under the test's root, so Dispose removes them.
    /// </summary>
    private async Task<(QueueStore Store, string Id)> QueueAsync(string text)
    {
        var store = new QueueStore(Path.Combine(root, "state.db"), readOnly: false);
        await store.InitializeAsync();
        using var payload = Mime(text);
        var message = await store.PersistAsync(Path.Combine(root, "spool"), "scanner", "scanner@example.com", ["ops@example.com"], payload);
        return (store, message.Id);
    }

    /// <summary>
    /// The relay mailbox and thumbprint match those SendAsync passes, and the ready state lets the
    /// dispatcher send.
    /// </summary>
    private AppConfiguration Configuration() => new()
    {
        StorageRoot = root,
        Microsoft365 = new()
        {
            TenantId = "tenant",
            ClientId = "11111111-1111-1111-1111-111111111111",
            RelayMailbox = "relay@example.com",
            OutOfScopeMailbox = "outside@example.com",
            CertificateThumbprint = "thumbprint",
            AuthorizationState = "ready"
        }
    };

    /// <summary>Runs the dispatcher with short waits until the condition holds, then stops it.</summary>
    private async Task<QueueDispatcher> RunDispatcherAsync(QueueStore store, AppConfiguration configuration, Func<Task<bool>> done)
    {
        var dispatcher = new QueueDispatcher(store, Transport(), configuration, NullLogger<QueueDispatcher>.Instance)
        {
            PollInterval = TimeSpan.FromMilliseconds(25)
        };
        await dispatcher.StartAsync(CancellationToken.None);
        try
        {
            // The deadline turns a dispatcher that never reaches the state into a failed assertion
            // rather than a hung test.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!await done())
            {
                Assert.True(DateTime.UtcNow < deadline, "The dispatcher did not reach the expected state.");
                await Task.Delay(25);
            }
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the dispatcher running;
            // the stopped dispatcher is returned so callers can read PausedBy.
            await dispatcher.StopAsync(CancellationToken.None);
        }
        return dispatcher;
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// Returns a faulted task rather than throwing, so the failure reaches GraphTransport as an
    /// awaited exception.
    /// </summary>
    private sealed class ThrowingHandler(Exception exception) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromException<HttpResponseMessage>(exception);
    }
}
