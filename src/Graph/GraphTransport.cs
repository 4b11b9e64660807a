/*
 * Sends MIME messages through Microsoft Graph and reports each outcome as a DeliveryResult.
 * SendAsync classifies the stream, then either submits raw MIME or takes the draft path; when
 * envelope recipients are given, it first rewrites the recipients so all of them sit in Bcc. Every
 * Graph call gets a fresh bearer token from the token provider and goes through SendLoggedAsync,
 * which tags, times and logs it. Responses are read with a size cap and parsed strictly, so a
 * non-object root or a duplicate property is rejected. Upload-session URLs must be on a host
 * derived from the Graph origin, and status codes map to result kinds through Classify and its
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using MimeKit;
using EvmeTec.Identity;
using EvmeTec.Operations;
using EvmeTec.Storage;

namespace EvmeTec.Graph;

public sealed partial class GraphTransport
{
    /// <summary>
    /// The dependency-injection container picks this constructor. It targets the global Graph
    /// origin and uses AcquireTokenAsync as the token provider.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public GraphTransport(HttpClient httpClient, ILogger<GraphTransport>? logger = null)
        : this(httpClient, "https://graph.microsoft.com", AcquireTokenAsync, logger)
    {
    }

    public GraphTransport(HttpClient httpClient, string graphBaseUrl, Func<string, string, string, CancellationToken, Task<string>> tokenProvider, ILogger<GraphTransport>? logger = null)
    {
        // The client is stored before validation, but the constructor throws before the object can
        // be used if any check below fails.
        this.httpClient = httpClient;
        if (!Uri.TryCreate(graphBaseUrl, UriKind.Absolute, out Uri? parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || !parsed.IsDefaultPort
            || !string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query)
            || !string.IsNullOrEmpty(parsed.Fragment) || parsed.AbsolutePath != "/")
        {
            throw new ArgumentException("The Microsoft Graph base URL must be a canonical HTTPS origin without credentials, a custom port, query, or fragment.", nameof(graphBaseUrl));
        }
        // Upload chunk PUTs are sent on this same client without per-request authorization. A
        // default Authorization header would be attached to those PUTs as well, so such a client
        // is refused here.
        if (httpClient.DefaultRequestHeaders.Authorization is not null)
        {
            throw new ArgumentException("The Microsoft Graph client must not contain a default Authorization header; upload-session requests are pre-authorized and must not receive a Graph bearer token.", nameof(httpClient));
        }
        // Only the scheme and authority are kept, plus a trailing slash. graphOrigin is later
        // compared against continuation-link hosts.
        graphOrigin = new Uri(parsed.GetLeftPart(UriPartial.Authority) + "/");
        // graphBaseUrl is the same origin without the trailing slash, so request paths are built
        // as graphBaseUrl + "/v1.0/...".
        this.graphBaseUrl = graphOrigin.AbsoluteUri.TrimEnd('/');
        // Microsoft Graph upload sessions are commonly staged on the paired
        // ".upload" host of the Graph environment. Independent sovereign clouds must
        // therefore preserve their own Azure suffix rather than silently using a
        // global-cloud allowlist discovered from a Graph endpoint.
        allowedUploadHost = string.Equals(graphOrigin.IdnHost, "graph.microsoft.com", StringComparison.OrdinalIgnoreCase)
            ? "outlook.office.com"
            : graphOrigin.IdnHost.EndsWith(".graph", StringComparison.OrdinalIgnoreCase)
                ? graphOrigin.IdnHost[..^".graph".Length] + ".upload"
                : graphOrigin.IdnHost;
        // The provider is invoked once per authorized request and its tokens are not cached in
        // this class, so any caching is the provider's responsibility.
        this.tokenProvider = tokenProvider;
        this.logger = logger;
    }

    /// <summary>
    /// Each upload PUT carries at most this many bytes and is buffered in a new array of that size.
    /// For example, a 10,000,000-byte file needs three PUTs.
    /// </summary>
    private const int UploadChunkBytes = 3932160;
    /// <summary>
    /// This caps every Graph JSON body read by ReadBoundedBytesAsync at 1 MiB, whether the size is
    /// declared in Content-Length or found while streaming.
    /// </summary>
    private const int MaximumGraphJsonBytes = 1024 * 1024;
    private readonly HttpClient httpClient;
    private readonly string graphBaseUrl;
    /// <summary>
    /// Holds the Graph origin with a trailing slash. Attachment-collection continuation links must
    /// match its host.
    /// </summary>
    private readonly Uri graphOrigin;
    /// <summary>
    /// Derived from the Graph host. "graph.microsoft.com" maps to "outlook.office.com", a host such
    /// as "example.graph" maps to "example.upload", and any other host maps to itself.
    /// IsAllowedUploadHost accepts this host and its subdomains.
    /// </summary>
    private readonly string allowedUploadHost;
    /// <summary>
    /// Arguments are tenant id, client id, certificate thumbprint and cancellation token, in that
    /// order; the result is the bearer token string.
    /// </summary>
    private readonly Func<string, string, string, CancellationToken, Task<string>> tokenProvider;
    private readonly ILogger<GraphTransport>? logger;

    // Upload sessions deliberately do not carry an Authorization header. Creating
    // the Graph HttpClient with one would cause Microsoft Graph to reject the
    // tenant's pre-authorized staging URL. Operations must also avoid redirects
    // because HttpClient can preserve the authorization header across them.
    public static HttpMessageHandler CreatePrimaryHandler() => new HttpClientHandler { AllowAutoRedirect = false };

    /// <summary>
    /// Wraps the non-redirecting handler in a client with no default Authorization header, so the
    /// result passes the constructor's header check.
    /// </summary>
    public static HttpClient CreateHttpClient() => new(CreatePrimaryHandler());

    /// <summary>
    /// Builds a new confidential client application on every call, with authority validation
    /// enabled. It requests the ".default" scope of the global Graph resource using the certificate
    /// found by thumbprint.
    /// </summary>
    private static async Task<string> AcquireTokenAsync(string tenantId, string clientId, string thumbprint, CancellationToken cancellationToken)
    {
        // FindCertificate throws for a missing or unusable certificate, so that failure surfaces
        // before any identity endpoint is contacted.
        X509Certificate2 certificate = FindCertificate(thumbprint);
        AuthenticationResult token = await ConfidentialClientApplicationBuilder.Create(clientId)
            .WithAuthority($"https://login.microsoftonline.com/{tenantId}", true).WithCertificate(certificate).Build()
            .AcquireTokenForClient(["https://graph.microsoft.com/.default"]).ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return token.AccessToken;
    }

    /// <summary>
    /// Proves only that a token can be obtained; the token is thrown away. Blank settings fail fast
    /// with InvalidOperationException and the provider is not called.
    /// </summary>
    public async Task VerifyIdentityAsync(string tenantId, string clientId, string certificateThumbprint, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(certificateThumbprint))
            throw new InvalidOperationException("Microsoft 365 identity configuration is incomplete.");
        _ = await tokenProvider(tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs an authorized GET of the v1.0 $metadata document and returns the raw status without
    /// classifying it. Transport exceptions from SendLoggedAsync propagate to the caller.
    /// </summary>
    public async Task<HttpStatusCode> ProbeReachabilityAsync(string tenantId, string clientId, string certificateThumbprint, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = await AuthorizedRequestAsync(HttpMethod.Get, $"{graphBaseUrl}/v1.0/$metadata", tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
        using HttpResponseMessage response = await SendLoggedAsync(request, cancellationToken).ConfigureAwait(false);
        return response.StatusCode;
    }

    /// <summary>
    /// Posts a real sendMail from the mailbox to the recipient, so an HTTP 202 means Graph accepted
    /// an actual message for sending. saveToSentItems is false, so no Sent Items copy is requested.
    /// </summary>
    public async Task<HttpStatusCode> ProbeMailboxAuthorizationAsync(string tenantId, string clientId, string mailbox, string recipient, string certificateThumbprint, CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = await AuthorizedRequestAsync(HttpMethod.Post,
            $"{graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(mailbox)}/sendMail", tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
        // The subject carries a UTC timestamp to the second, which keeps repeated probe messages
        // apart.
        request.Content = JsonContent.Create(new
        {
            message = new
            {
                subject = $"evmetec doctor {DateTimeOffset.UtcNow:yyyyMMddHHmmss}",
                body = new { contentType = "Text", content = "evmetec Microsoft 365 authorization diagnostic." },
                toRecipients = new[] { new { emailAddress = new { address = recipient } } }
            },
            saveToSentItems = false
        });
        using HttpResponseMessage response = await SendLoggedAsync(request, cancellationToken).ConfigureAwait(false);
        return response.StatusCode;
    }

    /// <summary>
    /// Returns a DeliveryResult for outcomes it can classify itself; exceptions from parsing, file
    /// I/O, token acquisition or transport propagate to the caller. The stream must still be
    /// readable after classification, because the chosen send path reads it again.
    /// </summary>
    public async Task<DeliveryResult> SendAsync(string tenantId, string clientId, string mailbox, string certificateThumbprint,
        Stream mime, long sizeBytes, bool sharedMailbox = false, string? protectedTemporaryDirectory = null, CancellationToken cancellationToken = default,
        IReadOnlyList<string>? envelopeRecipients = null)
    {
        // Rejects by the declared sizeBytes before touching the stream, so a large shared-mailbox
        // message fails without being read.
        if (sharedMailbox && sizeBytes > MimeClassifier.RawMimeLimitBytes)
            return new DeliveryResult(DeliveryResultKind.PermanentFailure, "shared-mailbox-large-message", "Large-message upload sessions are not supported for shared mailboxes.");
        // Classification reads from the current position, so a seekable stream is rewound first.
        if (mime.CanSeek) mime.Position = 0;
        MimeClassification classification = MimeClassifier.Classify(mime, sizeBytes);
        // An Unsupported path is final: it returns a PermanentFailure coded "mime" and nothing is
        // sent.
        if (classification.Path == MimeDeliveryPath.Unsupported)
            return new DeliveryResult(DeliveryResultKind.PermanentFailure, "mime", classification.Reason ?? "Unsupported MIME structure");
        // Classify has consumed the stream, so it is rewound again so the chosen send path starts
        // at the first byte.
        if (mime.CanSeek) mime.Position = 0;
        if (classification.Path == MimeDeliveryPath.RawMime)
        {
            // Without envelope recipients the original bytes are submitted unchanged as raw MIME.
            if (envelopeRecipients is null)
                return await SendMimeAsync(tenantId, clientId, mailbox, certificateThumbprint, mime, cancellationToken).ConfigureAwait(false);
            // The temporary file is deleted when closed. await using keeps it open until the
            // awaited send below has finished.
            await using FileStream normalized = CreateTemporaryDraftStream(protectedTemporaryDirectory);
            // persistent=true tells MimeKit to load content lazily from the source stream, so mime
            // must stay open until WriteToAsync completes.
            MimeMessage message = await MimeMessage.LoadAsync(ParserOptions.Default, mime, true, cancellationToken).ConfigureAwait(false);
            // Every To, Cc and Bcc address is replaced by the envelope list, all placed in Bcc,
            // and Resent-* recipient headers are removed.
            NormalizeRecipients(message, envelopeRecipients);
            // The rewritten message can differ in size from the input, which is why the limit is
            // checked again on normalized.Length and not on sizeBytes.
            await message.WriteToAsync(normalized, cancellationToken).ConfigureAwait(false);
            normalized.Position = 0;
            // If the rewritten message still fits the raw-MIME limit, it is sent as raw MIME from
            // the temporary file.
            if (normalized.Length <= MimeClassifier.RawMimeLimitBytes)
                return await SendMimeAsync(tenantId, clientId, mailbox, certificateThumbprint, normalized, cancellationToken).ConfigureAwait(false);
            // A rewrite can push the message over the raw limit. A shared mailbox is then rejected
            // exactly as in the early check.
            if (sharedMailbox)
                return new DeliveryResult(DeliveryResultKind.PermanentFailure, "shared-mailbox-large-message", "Large-message upload sessions are not supported for shared mailboxes.");
            // The message is reclassified against its new length so the draft path gets a
            // classification that matches the rewritten content.
            MimeClassification normalizedClassification = MimeClassifier.Classify(message, normalized.Length);
            if (normalizedClassification.Path == MimeDeliveryPath.Unsupported)
                return new DeliveryResult(DeliveryResultKind.PermanentFailure, "mime", normalizedClassification.Reason ?? "Unsupported MIME structure after recipient normalization");
            // The rewritten file, not the original stream, feeds the draft flow. The envelope list
            // is also passed on.
            return await SendDraftAsync(tenantId, clientId, mailbox, certificateThumbprint, normalized, protectedTemporaryDirectory, cancellationToken, envelopeRecipients).ConfigureAwait(false);
        }
        // Any path other than RawMime or Unsupported goes through the draft flow, using the
        // original stream and the envelope recipients.
        return await SendDraftAsync(tenantId, clientId, mailbox, certificateThumbprint, mime, protectedTemporaryDirectory, cancellationToken, envelopeRecipients).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the attachment upload completes, and a DeliveryResult on any classified
    /// failure. Malformed session or progress responses throw JsonException. At most two upload
    /// sessions are created, and each one uploads the whole file from offset 0.
    /// </summary>
    private async Task<DeliveryResult?> UploadLargeAttachmentAsync(string mailbox, string draftId, string tenantId, string clientId,
        string certificateThumbprint, int attachmentIndex, string name, string contentType, bool isInline, string? contentId, FileStream content, CancellationToken cancellationToken)
    {
        // Only a 404 or 410 on a chunk starts another iteration. Every other outcome returns or
        // throws inside the current iteration.
        for (int sessionAttempt = 0; sessionAttempt < 2; sessionAttempt++)
        {
        using HttpRequestMessage sessionRequest = await AuthorizedRequestAsync(HttpMethod.Post,
            $"{graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(mailbox)}/messages/{Uri.EscapeDataString(draftId)}/attachments/createUploadSession",
            tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
        // The session declares size as content.Length, so the whole file is the attachment. The
        // chunk loop must send exactly that many bytes.
        sessionRequest.Content = JsonContent.Create(new
        {
            AttachmentItem = new
            {
                attachmentType = "file",
                name,
                size = content.Length,
                contentType,
                isInline,
                contentId
            }
        });
        using HttpResponseMessage sessionResponse = await SendLoggedAsync(sessionRequest, cancellationToken).ConfigureAwait(false);
        // A 404 here becomes a Retry coded draft-not-found through ExpectedDraftStatus. Other
        // non-201 statuses are classified by ExpectedGraphStatus.
        if (sessionResponse.StatusCode != HttpStatusCode.Created)
            return ExpectedDraftStatus(sessionResponse, HttpStatusCode.Created, "upload-session creation");

        string uploadUrl;
        long offset;
        using (JsonDocument session = await ReadStrictJsonObjectAsync(sessionResponse.Content, cancellationToken).ConfigureAwait(false))
        {
            // uploadUrl must be a non-blank string of at most 8192 characters.
            uploadUrl = RequiredString(session.RootElement, "uploadUrl", 8192, "Upload session response");
            // expirationDateTime is checked only for format when present; a malformed value
            // throws, and its value is not used afterwards.
            ParseOptionalTimestamp(session.RootElement, "expirationDateTime", "Upload session response");
            // A new session always restarts from byte 0, even if a previous session had accepted
            // data.
            offset = 0;
        }
        // The host is checked before any byte is sent, so an upload URL on an unexpected host
        // aborts with JsonException.
        Uri uploadUri = ValidateUploadUri(uploadUrl, "Upload session response");

        bool sessionExpired = false;
        // Example with a 10,000,000-byte file: the first PUT sends bytes 0-3931159... more
        // precisely 0-3932159/10000000 and expects 200 with nextExpectedRanges "3932160-". The
        // next sends 3932160-7864319, and the last sends 7864320-9999999 and expects 201. A
        // zero-length file sends no PUT, and the method returns null.
        while (offset < content.Length)
        {
            // The cast cannot overflow because the value never exceeds UploadChunkBytes.
            int length = (int)Math.Min(UploadChunkBytes, content.Length - offset);
            byte[] chunk = new byte[length];
            // Seeking explicitly matters because the server can ask to resume part-way into the
            // previous chunk.
            content.Position = offset;
            await content.ReadExactlyAsync(chunk, cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage chunkRequest = new(HttpMethod.Put, uploadUri);
            chunkRequest.Content = new ByteArrayContent(chunk);
            // Content-Range uses an inclusive end: offset 0 with length 3932160 gives "bytes
            // 0-3932159/total".
            chunkRequest.Content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(offset, offset + length - 1, content.Length);
            using HttpResponseMessage chunkResponse = await SendLoggedAsync(chunkRequest, cancellationToken).ConfigureAwait(false);
            // 404 or 410 means the session is gone. The loop breaks and the outer loop opens a new
            // session.
            if (chunkResponse.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) { sessionExpired = true; break; }
            // Only the chunk that ends exactly at content.Length is the completion chunk. It
            // expects 201, while intermediate chunks expect 200, matching ExpectedUploadStatus.
            bool completion = offset + length == content.Length;
            HttpStatusCode expectedChunkStatus = completion ? HttpStatusCode.Created : HttpStatusCode.OK;
            if (chunkResponse.StatusCode != expectedChunkStatus)
                return ExpectedGraphStatus(chunkResponse, expectedChunkStatus, completion ? "final attachment chunk" : "intermediate attachment chunk");
            if (completion)
                return null;
            // Intermediate responses must carry a body with the next expected range; an empty body
            // throws.
            byte[] responseBytes = await ReadBoundedBytesAsync(chunkResponse.Content, cancellationToken).ConfigureAwait(false);
            if (responseBytes.Length == 0)
                throw new JsonException("Upload progress response did not contain nextExpectedRanges.");
            using JsonDocument progress = ParseStrictJsonObject(responseBytes);
            // With allowComplete false, the server must still expect a byte below the file size
            // after an intermediate chunk.
            long parsedOffset = ParseNextExpectedOffset(progress.RootElement, content.Length, false);
            // The next offset must move forward and stay within the chunk just sent. For offset 0
            // and length 3932160, only 1 to 3932160 is accepted. A smaller value resends the
            // unaccepted tail.
            if (parsedOffset <= offset || parsedOffset > offset + length)
                throw new JsonException("Upload progress response contained an invalid next expected range.");
            offset = parsedOffset;
        }
        // Leaving the loop without expiry happens only when no chunk had to be sent, and that
        // counts as success.
        if (!sessionExpired) return null;
        }

        // Reached only when both sessions ended with 404 or 410 on a chunk.
        return new DeliveryResult(DeliveryResultKind.Retry, "upload-session-expired", "Microsoft Graph upload session expired repeatedly.");
    }

    /// <summary>
    /// Requires an absolute HTTPS URL on the default port, with no user info or fragment, on an
    /// allowed host. Query and path are not checked. Failures throw JsonException, so they are
    /// treated like a malformed Graph response.
    /// </summary>
    private Uri ValidateUploadUri(string value, string source)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment)
            || !IsAllowedUploadHost(uri.IdnHost))
            throw new JsonException($"{source} did not contain a trusted canonical uploadUrl host '{uri?.IdnHost ?? "invalid"}'.");
        return uri;
    }

    /// <summary>
    /// Accepts the derived host exactly or any subdomain, and the leading dot is required. With
    /// "outlook.office.com", "a.outlook.office.com" passes but "xoutlook.office.com" fails. Only
    /// for the global origin are outlook.com, outlook.office365.com and their subdomains also
    /// accepted.
    /// </summary>
    private bool IsAllowedUploadHost(string host) =>
        string.Equals(host, allowedUploadHost, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + allowedUploadHost, StringComparison.OrdinalIgnoreCase)
        || (string.Equals(allowedUploadHost, "outlook.office.com", StringComparison.OrdinalIgnoreCase)
            && (string.Equals(host, "outlook.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".outlook.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "outlook.office365.com", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".outlook.office365.com", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Expects exactly one open-ended range string of the form "N-". "3932160-" yields 3932160.
    /// "0-100" fails because text follows the hyphen, and "-5" fails because the start is empty.
    /// </summary>
    private static long ParseNextExpectedOffset(JsonElement root, long size, bool allowComplete)
    {
        if (!root.TryGetProperty("nextExpectedRanges", out JsonElement ranges)
            || ranges.ValueKind != JsonValueKind.Array
            || ranges.GetArrayLength() != 1)
            throw new JsonException("Upload progress response did not contain one unambiguous next expected range.");
        string? text = ranges[0].ValueKind == JsonValueKind.String ? ranges[0].GetString() : null;
        // Caps the text at 64 characters and requires exactly one hyphen before any number
        // parsing.
        if (string.IsNullOrEmpty(text) || text.Length > 64 || text.Count(character => character == '-') != 1)
            throw new JsonException("Upload progress response contained an invalid next expected range.");
        string[] parts = text.Split('-', 2);
        // NumberStyles.None rejects signs, whitespace and separators. The value must lie between 0
        // and size, and equals size only when allowComplete is true.
        if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out long value)
            || parts[1].Length != 0
            || value < 0 || value > size || (!allowComplete && value == size))
            throw new JsonException("Upload progress response contained an invalid next expected range.");
        return value;
    }

    /// <summary>
    /// Identifies an attachment by name and byte size. Names compare without regard to case, so
    /// "A.PDF" and "a.pdf" of equal size are the same key.
    /// </summary>
    private readonly record struct AttachmentIdentity(string Name, long Size)
    {
        /// <summary>
        /// Equals and GetHashCode are both overridden so dictionary lookups stay consistent with
        /// the case-insensitive name comparison.
        /// </summary>
        public bool Equals(AttachmentIdentity other) => Size == other.Size && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Name), Size);
    }

    /// <summary>
    /// Counts attachments on a draft by name and size, following every page. It returns null when
    /// the draft is missing (404). A failing status throws GraphResponseException, and an
    /// unexpected 2xx throws InvalidOperationException.
    /// </summary>
    private async Task<Dictionary<AttachmentIdentity, int>?> ExistingAttachmentCountsAsync(string mailbox, string draftId, string tenantId, string clientId, string thumbprint, CancellationToken cancellationToken)
    {
        // An existing draft with no attachments yields an empty dictionary, distinct from the null
        // returned for a missing draft.
        Dictionary<AttachmentIdentity, int> counts = new();
        Uri collectionUri = new(
            $"{graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(mailbox)}/messages/{Uri.EscapeDataString(draftId)}/attachments?$select=name,size");
        // The first page uses $select=name,size, so only those two fields are expected in each
        // item.
        string? next = collectionUri.AbsoluteUri;
        HashSet<string> visited = new(StringComparer.Ordinal);
        while (next is not null)
        {
            // Each link, including the first, must stay on the Graph host with the same path, and
            // only its query may change. A link already visited or a 101st page throws, which
            // stops loops and unbounded paging.
            if (!Uri.TryCreate(next, UriKind.Absolute, out Uri? nextUri)
                || nextUri.Scheme != Uri.UriSchemeHttps || !nextUri.IsDefaultPort
                || !string.IsNullOrEmpty(nextUri.UserInfo) || !string.IsNullOrEmpty(nextUri.Fragment)
                || !string.Equals(nextUri.IdnHost, graphOrigin.IdnHost, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(nextUri.AbsolutePath, collectionUri.AbsolutePath, StringComparison.Ordinal)
                || !visited.Add(nextUri.AbsoluteUri) || visited.Count > 100)
                throw new JsonException("Attachment collection response contained an invalid continuation link.");
            using HttpRequestMessage request = await AuthorizedRequestAsync(HttpMethod.Get,
                nextUri.AbsoluteUri, tenantId, clientId, thumbprint, cancellationToken).ConfigureAwait(false);
            using HttpResponseMessage response = await SendLoggedAsync(request, cancellationToken).ConfigureAwait(false);
            // A missing draft returns null at once, even on a later page, and counts gathered so
            // far are dropped.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A 2xx other than 200 is treated as a protocol violation and not as a Graph
                // failure.
                if (response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Microsoft Graph returned unexpected HTTP {(int)response.StatusCode} for attachment collection; expected HTTP 200.");
                throw new GraphResponseException(response.StatusCode, RetryAfter(response));
            }
            using JsonDocument document = await ReadStrictJsonObjectAsync(response.Content, cancellationToken).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("value", out JsonElement values) || values.ValueKind != JsonValueKind.Array)
                throw new JsonException("Attachment collection response did not contain an array value.");
            foreach (JsonElement item in values.EnumerateArray())
            {
                // Every item must be an object with a non-blank name of at most 1024 characters
                // and a non-negative integer size, or the whole count fails.
                if (item.ValueKind != JsonValueKind.Object)
                    throw new JsonException("Attachment collection response contained a malformed attachment.");
                string itemName = RequiredString(item, "name", 1024, "Attachment collection response");
                if (!item.TryGetProperty("size", out JsonElement sizeElement)
                    || sizeElement.ValueKind != JsonValueKind.Number
                    || !sizeElement.TryGetInt64(out long itemSize) || itemSize < 0)
                    throw new JsonException("Attachment collection response contained a malformed attachment size.");
                AttachmentIdentity identity = new(itemName, itemSize);
                // Repeated identities accumulate. Two attachments named "a.pdf" and "A.pdf" with
                // the same size give a count of 2.
                counts[identity] = counts.GetValueOrDefault(identity) + 1;
            }
            // A page without @odata.nextLink ends paging.
            if (!document.RootElement.TryGetProperty("@odata.nextLink", out JsonElement nextLink))
            {
                next = null; continue;
            }
            // A nextLink that is present but not a non-blank string is rejected, not treated as
            // the last page.
            if (nextLink.ValueKind != JsonValueKind.String || String.IsNullOrWhiteSpace(nextLink.GetString()))
                throw new JsonException("Attachment collection response contained an invalid continuation link.");
            next = nextLink.GetString();
        }
        return counts;
    }

    /// <summary>
    /// Reads a response body into memory up to MaximumGraphJsonBytes. A declared Content-Length
    /// above the cap fails before reading. Because the header can be absent, the running total is
    /// checked as well. A body of exactly 1 MiB passes and one byte more throws. An empty body
    /// returns an empty array.
    /// </summary>
    private static async Task<byte[]> ReadBoundedBytesAsync(HttpContent content, CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength is > MaximumGraphJsonBytes)
            throw new JsonException("Microsoft Graph JSON response exceeded the maximum supported size.");
        await using Stream input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[16 * 1024];
        while (true)
        {
            int count = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (count == 0) break;
            if (output.Length + count > MaximumGraphJsonBytes)
                throw new JsonException("Microsoft Graph JSON response exceeded the maximum supported size.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    private static async Task<JsonDocument> ReadStrictJsonObjectAsync(HttpContent content, CancellationToken cancellationToken)
        => ParseStrictJsonObject(await ReadBoundedBytesAsync(content, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The returned document is owned by the caller, who must dispose it. On validation failure it
    /// is disposed here before the exception is rethrown.
    /// </summary>
    private static JsonDocument ParseStrictJsonObject(ReadOnlyMemory<byte> json)
    {
        JsonDocument document = JsonDocument.Parse(json);
        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("Microsoft Graph response root was not an object.");
            RejectDuplicateJsonProperties(document.RootElement);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks the whole tree, including objects nested in arrays. Names compare ordinally, so "a"
    /// and "A" are distinct and not duplicates.
    /// </summary>
    private static void RejectDuplicateJsonProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException("Microsoft Graph response contained duplicate property '" + property.Name + "'.");
                RejectDuplicateJsonProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
                RejectDuplicateJsonProperties(item);
        }
    }

    /// <summary>
    /// The property must be present, a string, not blank, and no longer than maximumLength. The
    /// value is returned as stored, without trimming.
    /// </summary>
    private static string RequiredString(JsonElement root, string propertyName, int maximumLength, string source)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()) || value.GetString()!.Length > maximumLength)
            throw new JsonException(source + " did not contain a valid " + propertyName + ".");
        return value.GetString()!;
    }

    /// <summary>
    /// An absent property gives null. A present value must carry an explicit zone, either a
    /// trailing "Z" or a "+hh:mm" or "-hh:mm" suffix, so a value with no offset is rejected even if
    /// it would parse.
    /// </summary>
    private static DateTimeOffset? ParseOptionalTimestamp(JsonElement root, string propertyName, string source)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement value)) return null;
        if (value.ValueKind != JsonValueKind.String) throw new JsonException(source + " contained an invalid " + propertyName + ".");
        string? text = value.GetString();
        if (text is null || !(text.EndsWith('Z') || (text.Length >= 6 && (text[^6] == '+' || text[^6] == '-') && text[^3] == ':'))
            || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed))
            throw new JsonException(source + " contained an invalid " + propertyName + ".");
        return parsed;
    }

    /// <summary>
    /// A new token is fetched for every request. The caller owns and disposes the returned message.
    /// </summary>
    private async Task<HttpRequestMessage> AuthorizedRequestAsync(HttpMethod method, string uri, string tenantId, string clientId, string thumbprint, CancellationToken cancellationToken)
    {
        string token = await tokenProvider(tenantId, clientId, thumbprint, cancellationToken).ConfigureAwait(false);
        return new HttpRequestMessage(method, uri) { Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token) } };
    }

    /// <summary>
    /// Adds a random client-request-id, times the call and logs the outcome. ResponseHeadersRead
    /// makes the call return once headers arrive, so the caller reads the body and must dispose the
    /// response. Only HttpRequestException and TaskCanceledException are logged as failures here;
    /// other exceptions propagate unlogged.
    /// </summary>
    private async Task<HttpResponseMessage> SendLoggedAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        string clientRequestId = Guid.NewGuid().ToString();
        request.Headers.TryAddWithoutValidation("client-request-id", clientRequestId);
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            Task<HttpResponseMessage> sendTask = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // The named failpoints are hit after the send has started but before its result is
            // awaited.
            DurabilityFailpoints.Hit("after_graph_request_write");
            DurabilityFailpoints.Hit("before_graph_response_read");
            HttpResponseMessage response = await sendTask.ConfigureAwait(false);
            stopwatch.Stop();
            // This classification feeds only the log entry; the response is returned unchanged and
            // the caller classifies it separately.
            string retryClassification = RequestClassification(request, response).ToString();
            try
            {
                logger?.LogInformation(new EventId(2001, "graph_request"),
                    "Graph request {Method} completed with {GraphStatus}; request-id={RequestId}; client-request-id={ClientRequestId}; durationMs={DurationMs}; retry={RetryClassification}",
                    request.Method.Method, (int)response.StatusCode, response.Headers.TryGetValues("request-id", out var ids) ? ids.FirstOrDefault() : null,
                    clientRequestId, stopwatch.ElapsedMilliseconds, retryClassification);
            }
            catch
            {
                // Logging failures must never alter delivery classification.
            }
            return response;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            stopwatch.Stop();
            // A cancellation not requested through the caller's token is labelled Timeout; caller
            // cancellation and HttpRequestException are labelled Network.
            string retryClassification = ex is TaskCanceledException && !cancellationToken.IsCancellationRequested ? "Timeout" : "Network";
            try
            {
                logger?.LogWarning(new EventId(2002, "graph_request_failed"),
                    "Graph request {Method} outcome unavailable; request-id={RequestId}; client-request-id={ClientRequestId}; durationMs={DurationMs}; retry={RetryClassification}; errorType={ErrorType}; request may have executed; automatic retry can duplicate submission",
                    request.Method.Method, null, clientRequestId, stopwatch.ElapsedMilliseconds, retryClassification, ex.GetType().Name);
            }
            catch
            {
                // Preserve the original transport exception and classification.
            }
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Maps a request and response to the kind used in logs. sendMail or send must return 202;
    /// createUploadSession, messages and attachments POSTs must return 201. A PUT whose
    /// Content-Range ends at length minus one must return 201, and other PUTs 200; any GET must
    /// return 200. An unmatched success is ConfigurationBlocked, and failures take their kind from
    /// Classify.
    /// </summary>
    private static DeliveryResultKind RequestClassification(HttpRequestMessage request, HttpResponseMessage response)
    {
        string path = request.RequestUri?.AbsolutePath ?? "";
        bool accepted = request.Method == HttpMethod.Post
                && (path.EndsWith("/sendMail", StringComparison.Ordinal) || path.EndsWith("/send", StringComparison.Ordinal))
                ? response.StatusCode == HttpStatusCode.Accepted
                : request.Method == HttpMethod.Post && path.EndsWith("/createUploadSession", StringComparison.Ordinal)
                    ? response.StatusCode == HttpStatusCode.Created
                    : request.Method == HttpMethod.Post && (path.EndsWith("/messages", StringComparison.Ordinal) || path.EndsWith("/attachments", StringComparison.Ordinal))
                        ? response.StatusCode == HttpStatusCode.Created
                        : request.Method == HttpMethod.Put
                            ? response.StatusCode == ExpectedUploadStatus(request)
                        : request.Method == HttpMethod.Get && path.EndsWith("/attachments", StringComparison.Ordinal)
                            ? response.StatusCode == HttpStatusCode.OK
                        : request.Method == HttpMethod.Get
                            ? response.StatusCode == HttpStatusCode.OK
                            : response.IsSuccessStatusCode;
        return accepted ? DeliveryResultKind.Accepted : response.IsSuccessStatusCode
            ? DeliveryResultKind.ConfigurationBlocked : Classify(response.StatusCode, RetryAfter(response)).Kind;
    }

    /// <summary>
    /// Content-Range "bytes 7864320-9999999/10000000" has To equal Length minus 1, so 201 is
    /// expected; any other PUT expects 200.
    /// </summary>
    private static HttpStatusCode ExpectedUploadStatus(HttpRequestMessage request) =>
        request.Content?.Headers.ContentRange is { To: { } to, Length: { } length } && to == length - 1
            ? HttpStatusCode.Created : HttpStatusCode.OK;

    /// <summary>
    /// Yields leaf parts that are attachments or carry a Content-Id, so inline images referenced by
    /// Content-Id count as attachments.
    /// </summary>
    private static IEnumerable<MimePart> GraphAttachments(MimeMessage message)
        => message.BodyParts.OfType<MimePart>()
            .Where(p => p.IsAttachment || !string.IsNullOrWhiteSpace(p.ContentId));

    /// <summary>
    /// True only when the body, excluding attachments and Content-Id parts, has both a text/plain
    /// and a text/html part somewhere in the tree.
    /// </summary>
    private static bool HasPlainAndHtmlBodies(MimeEntity entity)
    {
        if (entity is null)
            return false;
        bool hasPlain = false, hasHtml = false;
        foreach (MimeEntity leaf in BodyLeaves(entity))
        {
            if (leaf is not TextPart text || text.IsAttachment || !string.IsNullOrWhiteSpace(text.ContentId))
                continue;
            hasPlain |= text.IsPlain;
            hasHtml |= text.IsHtml;
        }
        return hasPlain && hasHtml;
    }
    /// <summary>
    /// True when any body text part, excluding attachments and Content-Id parts, has a non-seekable
    /// content stream or one longer than 1 MiB; an unseekable stream counts as large because its
    /// length cannot be read.
    /// </summary>
    private static bool HasLargeBody(MimeEntity entity)
    {
        if (entity is null)
            return false;
        foreach (MimeEntity leaf in BodyLeaves(entity))
        {
            if (leaf is not TextPart text || text.IsAttachment || !string.IsNullOrWhiteSpace(text.ContentId))
                continue;
            if (text.Content?.Stream is { } stream && (!stream.CanSeek || stream.Length > 1024 * 1024))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Yields non-multipart entities depth-first in document order. Entities that are not Multipart
    /// are returned as leaves and not descended into.
    /// </summary>
    private static IEnumerable<MimeEntity> BodyLeaves(MimeEntity entity)
    {
        if (entity is Multipart multipart)
        {
            foreach (MimeEntity child in multipart)
                foreach (MimeEntity nested in BodyLeaves(child))
                    yield return nested;
        }
        else
            yield return entity;
    }

    /// <summary>
    /// Creates the temporary file with a random name and FileMode.CreateNew, so an existing file is
    /// never reused. FileShare.None keeps it exclusive, and writes go through to disk. The file is
    /// deleted on close, and the directory is created if it is missing.
    /// </summary>
    private static FileStream CreateTemporaryDraftStream(string? protectedTemporaryDirectory)
    {
        string dir = protectedTemporaryDirectory ?? Path.GetTempPath();
        Directory.CreateDirectory(dir);
        return new(Path.Combine(dir, $"draft-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 131072, FileOptions.WriteThrough | FileOptions.DeleteOnClose | FileOptions.SequentialScan);
    }

    /// <summary>
    /// Removes every Resent-To, Resent-Cc and Resent-Bcc header, so only the rewritten recipient
    /// headers remain.
    /// </summary>
    private static void RemoveResentRecipientHeaders(MimeMessage message)
    {
        message.Headers.RemoveAll(HeaderId.ResentTo);
        message.Headers.RemoveAll(HeaderId.ResentCc);
        message.Headers.RemoveAll(HeaderId.ResentBcc);
    }

    /// <summary>
    /// MailboxAddress.Parse throws on an address it cannot parse, so a bad envelope entry fails
    /// before anything is written or sent. An empty list leaves the message with no recipients.
    /// </summary>
    private static void NormalizeRecipients(MimeMessage message, IReadOnlyList<string> envelopeRecipients)
    {
        message.To.Clear();
        message.Cc.Clear();
        message.Bcc.Clear();
        foreach (string address in envelopeRecipients)
            message.Bcc.Add(MailboxAddress.Parse(address));
        RemoveResentRecipientHeaders(message);
    }

    /// <summary>
    /// Iterates backwards so RemoveAt never shifts children not yet visited. Kept children that are
    /// multiparts are searched recursively, using the same part test as GraphAttachments.
    /// </summary>
    private static void RemoveDraftAttachments(MimeEntity entity)
    {
        if (entity is not Multipart multipart) return;
        for (int i = multipart.Count - 1; i >= 0; i--)
        {
            if (multipart[i] is MimePart part && (part.IsAttachment || !string.IsNullOrWhiteSpace(part.ContentId)))
                multipart.RemoveAt(i);
            else
                RemoveDraftAttachments(multipart[i]);
        }
    }

    /// <summary>
    /// HTML is preferred over plain text. With envelope recipients present, only Bcc is filled,
    /// from the envelope. Only the X-evmetec-Original-From header is copied into
    /// internetMessageHeaders.
    /// </summary>
    private static object ToGraphMessage(MimeMessage message, IReadOnlyList<string>? envelopeRecipients)
        => new
        {
            subject = message.Subject ?? "",
            body = new { contentType = message.HtmlBody is null ? "Text" : "HTML", content = message.HtmlBody ?? message.TextBody ?? "" },
            toRecipients = envelopeRecipients is null ? message.To.Mailboxes.Select(ToRecipient) : Enumerable.Empty<object>(),
            ccRecipients = envelopeRecipients is null ? message.Cc.Mailboxes.Select(ToRecipient) : Enumerable.Empty<object>(),
            bccRecipients = envelopeRecipients is null ? message.Bcc.Mailboxes.Select(ToRecipient) : envelopeRecipients.Select(address => ToRecipient(MailboxAddress.Parse(address))),
            replyTo = message.ReplyTo.Mailboxes.Select(ToRecipient),
            internetMessageHeaders = message.Headers.Where(header => header.Field.Equals("X-evmetec-Original-From", StringComparison.OrdinalIgnoreCase))
                .Select(header => new { name = header.Field, value = header.Value })
        };
    /// <summary>
    /// The cast holds for the callers here, which pass values from Mailboxes or from
    /// MailboxAddress.Parse.
    /// </summary>
    private static object ToRecipient(InternetAddress address) => new { emailAddress = new { address = ((MailboxAddress)address).Address, name = address.Name } };

    /// <summary>
    /// Must be called only with an unexpected status, and throws otherwise. An unexpected 2xx
    /// becomes ConfigurationBlocked, and anything else goes to Classify.
    /// </summary>
    private static DeliveryResult ExpectedGraphStatus(HttpResponseMessage response, HttpStatusCode expected, string operation, params HttpStatusCode[] alternatives)
    {
        if (response.StatusCode == expected || alternatives.Contains(response.StatusCode))
            throw new InvalidOperationException("ExpectedGraphStatus must be called only for an unexpected response.");
        // Expected 201 with alternative 200 gives "HTTP 201 or HTTP 200".
        string expectedList = string.Join(" or ", new[] { expected }.Concat(alternatives).Select(status => $"HTTP {(int)status}"));
        return response.IsSuccessStatusCode
            ? new DeliveryResult(DeliveryResultKind.ConfigurationBlocked, ((int)response.StatusCode).ToString(), "Microsoft Graph returned an unexpected success status for " + operation + "; expected " + expectedList)
            : Classify(response.StatusCode, RetryAfter(response));
    }

    /// <summary>
    /// 404 means the draft vanished and becomes Retry; without this check Classify would map 404 to
    /// ConfigurationBlocked.
    /// </summary>
    private static DeliveryResult ExpectedDraftStatus(HttpResponseMessage response, HttpStatusCode expected, string operation) =>
        response.StatusCode == HttpStatusCode.NotFound
            ? new DeliveryResult(DeliveryResultKind.Retry, "draft-not-found", "Microsoft Graph draft no longer exists")
            : ExpectedGraphStatus(response, expected, operation);

    /// <summary>
    /// Only 202 counts as accepted. Another 2xx is ConfigurationBlocked, and failures go to
    /// Classify.
    /// </summary>
    private static DeliveryResult SubmissionResult(HttpResponseMessage response, string success) =>
        response.StatusCode == HttpStatusCode.Accepted
            ? new DeliveryResult(DeliveryResultKind.Accepted, "202", success)
            : response.IsSuccessStatusCode
                ? new DeliveryResult(DeliveryResultKind.ConfigurationBlocked, ((int)response.StatusCode).ToString(), "Microsoft Graph returned an unexpected success status for message submission; expected HTTP 202 Accepted")
            : Classify(response.StatusCode, RetryAfter(response));

    /// <summary>
    /// A 404 on draft submission is Retry with draft-not-found, matching ExpectedDraftStatus.
    /// </summary>
    private static DeliveryResult DraftSubmissionResult(HttpResponseMessage response) =>
        response.StatusCode == HttpStatusCode.NotFound
            ? new DeliveryResult(DeliveryResultKind.Retry, "draft-not-found", "Microsoft Graph draft no longer exists")
            : SubmissionResult(response, "Microsoft accepted draft submission; this is not recipient delivery proof. Use Exchange Online message trace for downstream mail flow.");

    /// <summary>
    /// A DNS failure anywhere in the exception chain overrides the requested kind with Retry.
    /// Otherwise the code and exception type name go through SensitiveText.OperationalDetail with a
    /// 128 limit. The "timeout" and "network" codes get the unknown-outcome text.
    /// </summary>
    private static DeliveryResult ExceptionResult(DeliveryResultKind kind, string code, Exception exception)
    {
        // Never expose the exception message: Graph/MIME exceptions can echo
        // mailbox names, addresses, tenant data, or caller-supplied subject text.
        if (IsDnsFailure(exception))
            return new DeliveryResult(DeliveryResultKind.Retry, "dns",
                "DNS lookup failed; restore Microsoft identity/Graph endpoint resolution. Provider authorization was not established.");
        string detail = SensitiveText.OperationalDetail(code, exception.GetType().Name, 128);
        return new DeliveryResult(kind, detail,
            code is "timeout" or "network"
                ? "Microsoft request outcome is unknown; the request may have executed. Automatic retry remains at-least-once and can duplicate submission."
                : "Microsoft operation could not be completed; inspect the typed failure code and scoped configuration. Exception content is not recorded.");
    }

    /// <summary>
    /// Checks the exception and each inner exception, so name-resolution errors wrapped inside
    /// other exceptions are still found.
    /// </summary>
    internal static bool IsDnsFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            bool nameResolution = current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
                || current is System.Net.Sockets.SocketException { SocketErrorCode:
                    System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData };
            if (nameResolution)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A Retry-After delta is used as given. An absolute date becomes the remaining wait, clamped
    /// to zero if already past. With no header the result is null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
        => response.Headers.RetryAfter?.Delta is { } delta ? delta
            : response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow is { } wait && wait > TimeSpan.Zero ? wait : TimeSpan.Zero : null;

    // Unexpected 2xx responses are non-retryable protocol/configuration violations.
    public static DeliveryResult Classify(HttpStatusCode status, TimeSpan? retryAfter = null)
    {
        // Any 2xx is ConfigurationBlocked, as are 401, 403 and 404. 408, 429, 500, 502, 503 and
        // 504 are Retry, and everything else, such as 400 or 413, is permanent. A 429 with a
        // 30-second Retry-After yields Retry with the text "Retry after 00:00:30".
        string typedCode = ((int)status).ToString();
        if ((int)status is >= 200 and <= 299)
            return new DeliveryResult(DeliveryResultKind.ConfigurationBlocked, typedCode, "Microsoft Graph returned an unexpected success status for this operation");
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            return new DeliveryResult(DeliveryResultKind.ConfigurationBlocked, typedCode, "Microsoft Graph authorization or mailbox configuration failed");
        return status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
            ? new DeliveryResult(DeliveryResultKind.Retry, typedCode, retryAfter is null ? "Transient Microsoft Graph failure" : $"Retry after {retryAfter}", retryAfter)
            : new DeliveryResult(DeliveryResultKind.PermanentFailure, typedCode, "Permanent Microsoft Graph failure");
    }

    /// <summary>
    /// Looks in the LocalMachine personal store after stripping spaces from the thumbprint.
    /// validOnly is false, so usability is decided by
    /// CertificateManager.IsUsableIdentityCertificate. The store is disposed on return, but the
    /// returned certificate remains usable.
    /// </summary>
    private static X509Certificate2 FindCertificate(string thumbprint)
    {
        using X509Store store = new(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        X509Certificate2? certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", "", StringComparison.Ordinal), false)
            .OfType<X509Certificate2>().FirstOrDefault();
        if (certificate is null || !CertificateManager.IsUsableIdentityCertificate(certificate)) throw new InvalidOperationException("Configured certificate was not found or is not a usable client-auth identity certificate.");
        return certificate;
    }
}
