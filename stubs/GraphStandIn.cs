// Stands in for Microsoft Graph v1.0 (graph.microsoft.com and its ".upload" staging host), which
// cannot be reached from here. It is an HttpMessageHandler that does Graph's part for exactly the
// requests GraphTransport makes: $metadata, sendMail with base64 MIME (text/plain) or a JSON
// message, message drafts, fileAttachment posts, the attachment listing, upload sessions with
// Content-Range and nextExpectedRanges, and draft send. Whatever it accepts for delivery is kept in
// Sent, so a test can read the delivered message back. Fail(...) makes it answer a given status
// (with Retry-After when asked) for matching requests instead of doing the work; AllowedMailboxes
// plays the tenant's application access policy (403 outside it).
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EvmeTec.Stubs;

public sealed class GraphStandIn : HttpMessageHandler
{
    public sealed record Attachment(string Name, string ContentType, bool IsInline, string? ContentId, byte[] Content, bool Uploaded);

    /// <summary>One accepted submission: Mime for sendMail with MIME, Message (and Attachments) for JSON sendMail or a sent draft.</summary>
    public sealed record Delivery(string Mailbox, byte[]? Mime, JsonObject? Message, IReadOnlyList<Attachment> Attachments);

    public sealed record Request(HttpMethod Method, Uri Uri, bool Authorized, string? ContentRange);

    private sealed class Draft(string mailbox, JsonObject message)
    {
        public string Mailbox { get; } = mailbox;
        public JsonObject Message { get; } = message;
        public List<Attachment> Attachments { get; } = [];
    }

    private sealed class UploadSession(Draft draft, string name, string contentType, bool isInline, string? contentId, long size)
    {
        public Draft Draft { get; } = draft;
        public string Name { get; } = name;
        public string ContentType { get; } = contentType;
        public bool IsInline { get; } = isInline;
        public string? ContentId { get; } = contentId;
        public MemoryStream Received { get; } = new();
        public long Size { get; } = size;
    }

    private sealed record Fault(Func<HttpRequestMessage, bool> Match, HttpStatusCode Status, TimeSpan? RetryAfter, int Times)
    {
        public int Remaining { get; set; } = Times;
    }

    // Graph refuses inline fileAttachment posts over 3 MB; larger ones need an upload session.
    private const int MaximumInlineAttachmentBytes = 3 * 1024 * 1024;

    private readonly object gate = new();
    private readonly Uri graphOrigin;
    private readonly string uploadHost;
    private readonly Dictionary<string, Draft> drafts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UploadSession> sessions = new(StringComparer.Ordinal);
    private readonly List<Delivery> sent = [];
    private readonly List<Request> requests = [];
    private readonly List<Fault> faults = [];

    /// <param name="graphBaseUrl">The origin GraphTransport is given, e.g. https://graph.test.</param>
    /// <param name="uploadHost">Host of the upload URLs; by default the one GraphTransport allows
    /// for this origin (".graph" becomes ".upload", any other host stays as it is).</param>
    public GraphStandIn(string graphBaseUrl = "https://graph.test", string? uploadHost = null)
    {
        graphOrigin = new Uri(graphBaseUrl);
        this.uploadHost = uploadHost ?? (graphOrigin.Host.EndsWith(".graph", StringComparison.OrdinalIgnoreCase)
            ? graphOrigin.Host[..^".graph".Length] + ".upload" : graphOrigin.Host);
    }

    /// <summary>Mailboxes the application may act for; null allows every mailbox.</summary>
    public HashSet<string>? AllowedMailboxes { get; set; }

    public IReadOnlyList<Delivery> Sent { get { lock (gate) return sent.ToArray(); } }

    public IReadOnlyList<Request> Requests { get { lock (gate) return requests.ToArray(); } }

    public int OpenDrafts { get { lock (gate) return drafts.Count; } }

    /// <summary>
    /// Answers the next <paramref name="times"/> requests that match with the status instead of
    /// handling them. A 404 or 410 on an upload URL also ends that upload session, as an expiry does.
    /// </summary>
    public void Fail(Func<HttpRequestMessage, bool> match, HttpStatusCode status, TimeSpan? retryAfter = null, int times = 1)
    {
        lock (gate) faults.Add(new Fault(match, status, retryAfter, times));
    }

    /// <summary>Matches requests by method and a path suffix, e.g. (POST, "/sendMail").</summary>
    public static Func<HttpRequestMessage, bool> On(HttpMethod method, string pathSuffix) =>
        request => request.Method == method && request.RequestUri!.AbsolutePath.EndsWith(pathSuffix, StringComparison.Ordinal);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        byte[] body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        lock (gate)
        {
            Uri uri = request.RequestUri!;
            // Any Bearer scheme with a non-empty parameter counts as authorized in this stub,
            // while Graph validates the token, its audience and its permissions, so an invalid
            // token passes here but not against Graph.
            bool authorized = request.Headers.Authorization is { Scheme: "Bearer", Parameter.Length: > 0 };
            requests.Add(new Request(request.Method, uri, authorized, request.Content?.Headers.ContentRange?.ToString()));
            Fault? fault = faults.FirstOrDefault(candidate => candidate.Remaining > 0 && candidate.Match(request));
            if (fault is not null)
            {
                fault.Remaining--;
                if (fault.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone && string.Equals(uri.Host, uploadHost, StringComparison.OrdinalIgnoreCase))
                    sessions.Remove(uri.AbsolutePath);
                HttpResponseMessage failed = Error(fault.Status, "InjectedFailure");
                if (fault.RetryAfter is { } delay) failed.Headers.RetryAfter = new RetryConditionHeaderValue(delay);
                return failed;
            }
            // Upload URLs are pre-authorized: Graph rejects them when they carry a bearer token.
            if (sessions.TryGetValue(uri.AbsolutePath, out UploadSession? session) && string.Equals(uri.Host, uploadHost, StringComparison.OrdinalIgnoreCase))
                return authorized ? Error(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken") : Upload(request, uri, session, body);
            if (!string.Equals(uri.Host, graphOrigin.Host, StringComparison.OrdinalIgnoreCase))
                return Error(HttpStatusCode.NotFound, "ResourceNotFound");
            if (!authorized) return Error(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken");
            return Graph(request, uri, body);
        }
    }

    private HttpResponseMessage Graph(HttpRequestMessage request, Uri uri, byte[] body)
    {
        string path = uri.AbsolutePath;
        // This stub answers with an empty Edmx root, unlike Graph, whose $metadata returns the
        // full schema of entity types and actions.
        if (request.Method == HttpMethod.Get && path == "/v1.0/$metadata")
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?><edmx:Edmx Version=\"4.0\" xmlns:edmx=\"http://docs.oasis-open.org/odata/ns/edmx\"/>", Encoding.UTF8, "application/xml")
            };
        // Only users/{mailbox} paths for sendMail and messages are routed here, so every other
        // path gets a 400, whereas Graph also serves /me and many other resources.
        Match match = Regex.Match(path, "^/v1\\.0/users/([^/]+)/(sendMail|messages)(?:/([^/]+)(?:/(send|attachments)(?:/(createUploadSession))?)?)?$");
        if (!match.Success) return Error(HttpStatusCode.BadRequest, "BadRequest");
        string mailbox = Uri.UnescapeDataString(match.Groups[1].Value);
        if (AllowedMailboxes is not null && !AllowedMailboxes.Contains(mailbox))
            return Error(HttpStatusCode.Forbidden, "ErrorAccessDenied");
        string? draftId = match.Groups[3].Success ? Uri.UnescapeDataString(match.Groups[3].Value) : null;
        Draft? draft = null;
        if (draftId is not null && (!drafts.TryGetValue(draftId, out draft) || !string.Equals(draft.Mailbox, mailbox, StringComparison.OrdinalIgnoreCase)))
            return Error(HttpStatusCode.NotFound, "ErrorItemNotFound");
        string resource = match.Groups[2].Value, action = match.Groups[4].Value, sub = match.Groups[5].Value;

        if (request.Method == HttpMethod.Post && resource == "sendMail")
        {
            string mediaType = request.Content?.Headers.ContentType?.MediaType ?? "";
            if (mediaType == "text/plain")
            {
                // Graph takes MIME for sendMail as base64 text.
                byte[] mime;
                try { mime = Convert.FromBase64String(Encoding.ASCII.GetString(body)); }
                catch (FormatException) { return Error(HttpStatusCode.BadRequest, "ErrorMimeContentInvalidBase64String"); }
                sent.Add(new Delivery(mailbox, mime, null, []));
                return new HttpResponseMessage(HttpStatusCode.Accepted);
            }
            if (mediaType != "application/json" || ParseObject(body)?["message"] is not JsonObject message)
                return Error(HttpStatusCode.BadRequest, "ErrorInvalidRequest");
            // Only the message property is read, so saveToSentItems and any other top-level
            // sendMail property are ignored, whereas Graph honours saveToSentItems.
            sent.Add(new Delivery(mailbox, null, (JsonObject)message.DeepClone(), []));
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }
        if (request.Method == HttpMethod.Post && draft is null && action == "")
        {
            if (ParseObject(body) is not JsonObject message) return Error(HttpStatusCode.BadRequest, "ErrorInvalidRequest");
            string id = "AAMk" + Guid.NewGuid().ToString("N");
            drafts[id] = new Draft(mailbox, message);
            // The reply echoes the posted message with only id and isDraft added, unlike Graph,
            // which returns the stored message with server-set properties such as createdDateTime.
            JsonObject created = (JsonObject)message.DeepClone();
            created["id"] = id;
            created["isDraft"] = true;
            return Json(HttpStatusCode.Created, created);
        }
        if (draft is null) return Error(HttpStatusCode.BadRequest, "BadRequest");
        if (request.Method == HttpMethod.Post && action == "send")
        {
            drafts.Remove(draftId!);
            sent.Add(new Delivery(mailbox, null, draft.Message, draft.Attachments.ToArray()));
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        }
        if (action == "attachments" && sub == "" && request.Method == HttpMethod.Get)
        {
            // Each listed item carries only name and size, while Graph lists attachment resources
            // with more properties, such as id, contentType and isInline.
            JsonArray value = [];
            foreach (Attachment attachment in draft.Attachments)
                value.Add(new JsonObject { ["name"] = attachment.Name, ["size"] = attachment.Content.LongLength });
            return Json(HttpStatusCode.OK, new JsonObject { ["value"] = value });
        }
        if (action == "attachments" && sub == "" && request.Method == HttpMethod.Post)
        {
            if (ParseObject(body) is not JsonObject item || (string?)item["@odata.type"] != "#microsoft.graph.fileAttachment"
                || item["name"]?.GetValue<string>() is not { Length: > 0 } name || item["contentBytes"]?.GetValue<string>() is not string contentBytes)
                return Error(HttpStatusCode.BadRequest, "ErrorInvalidRequest");
            byte[] content;
            try { content = Convert.FromBase64String(contentBytes); }
            catch (FormatException) { return Error(HttpStatusCode.BadRequest, "ErrorInvalidRequest"); }
            if (content.Length > MaximumInlineAttachmentBytes) return Error(HttpStatusCode.RequestEntityTooLarge, "ErrorRequestEntityTooLarge");
            draft.Attachments.Add(new Attachment(name, item["contentType"]?.GetValue<string>() ?? "application/octet-stream",
                item["isInline"]?.GetValue<bool>() ?? false, item["contentId"]?.GetValue<string>(), content, false));
            return Json(HttpStatusCode.Created, new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = name, ["size"] = content.LongLength });
        }
        if (action == "attachments" && sub == "createUploadSession" && request.Method == HttpMethod.Post)
        {
            if (ParseObject(body)?["AttachmentItem"] is not JsonObject item || (string?)item["attachmentType"] != "file"
                || item["name"]?.GetValue<string>() is not { Length: > 0 } name || item["size"]?.GetValue<long>() is not (> 0 and long size))
                return Error(HttpStatusCode.BadRequest, "ErrorInvalidRequest");
            string sessionPath = "/api/v2.0/users/" + Uri.EscapeDataString(mailbox) + "/messages/" + draftId + "/AttachmentSessions/" + Guid.NewGuid().ToString("N");
            sessions[sessionPath] = new UploadSession(draft, name, item["contentType"]?.GetValue<string>() ?? "application/octet-stream",
                item["isInline"]?.GetValue<bool>() ?? false, item["contentId"]?.GetValue<string>(), size);
            return Json(HttpStatusCode.Created, new JsonObject
            {
                ["uploadUrl"] = "https://" + uploadHost + sessionPath + "?authtoken=" + Guid.NewGuid().ToString("N"),
                ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(6).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["nextExpectedRanges"] = new JsonArray("0-")
            });
        }
        return Error(HttpStatusCode.MethodNotAllowed, "ErrorInvalidRequest");
    }

    private HttpResponseMessage Upload(HttpRequestMessage request, Uri uri, UploadSession session, byte[] body)
    {
        if (request.Method != HttpMethod.Put) return Error(HttpStatusCode.MethodNotAllowed, "ErrorInvalidRequest");
        // Each chunk must carry an inclusive Content-Range that starts where the session stands.
        if (request.Content?.Headers.ContentRange is not { From: { } from, To: { } to, Length: { } total }
            || total != session.Size || from != session.Received.Length || to < from || to - from + 1 != body.Length || to >= total)
            return Error(HttpStatusCode.RequestedRangeNotSatisfiable, "ErrorInvalidRange");
        session.Received.Write(body);
        if (session.Received.Length < session.Size)
            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(6).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["nextExpectedRanges"] = new JsonArray(session.Received.Length + "-")
            });
        sessions.Remove(uri.AbsolutePath);
        session.Draft.Attachments.Add(new Attachment(session.Name, session.ContentType, session.IsInline, session.ContentId, session.Received.ToArray(), true));
        return new HttpResponseMessage(HttpStatusCode.Created);
    }

    private static JsonObject? ParseObject(byte[] body)
    {
        // Graph reads request property names without regard to case ("AttachmentItem" or
        // "attachmentItem").
        try { return JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Error bodies here carry only the code, repeated as the message, while Graph's errors give a
    /// readable message and an innerError with request details.
    /// </summary>
    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = code } });
}
