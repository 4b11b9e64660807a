using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using MimeKit;

namespace EvmeTec.Graph;

public sealed partial class GraphTransport
{
    // Graph takes a fileAttachment post of up to 3 MB; anything larger needs an upload session.
    private const long InlineAttachmentLimitBytes = 3 * 1024 * 1024;

    private async Task<DeliveryResult> SendMimeAsync(string tenantId, string clientId, string mailbox, string certificateThumbprint,
        Stream mime, CancellationToken cancellationToken)
    {
        try
        {
            using HttpRequestMessage request = await AuthorizedRequestAsync(HttpMethod.Post,
                $"{graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(mailbox)}/sendMail", tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
            // sendMail takes MIME as base64 text with a text/plain content type; the encoding is
            // streamed so the message is never held in memory whole.
            request.Content = new StreamContent(new Base64TransformStream(mime));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            using HttpResponseMessage response = await SendLoggedAsync(request, cancellationToken).ConfigureAwait(false);
            return SubmissionResult(response, "Microsoft accepted MIME submission; this is not recipient delivery proof. Use Exchange Online message trace for downstream mail flow.");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return FailureResult(exception);
        }
    }

    private async Task<DeliveryResult> SendDraftAsync(string tenantId, string clientId, string mailbox, string certificateThumbprint,
        Stream mime, string? protectedTemporaryDirectory, CancellationToken cancellationToken, IReadOnlyList<string>? envelopeRecipients)
    {
        try
        {
            MimeMessage message = await MimeMessage.LoadAsync(ParserOptions.Default, mime, mime.CanSeek, cancellationToken).ConfigureAwait(false);
            // The attachments are taken out of the tree before the body is read, so the draft body
            // is built from the message text alone and each attachment is added on its own.
            List<MimePart> attachments = GraphAttachments(message).ToList();
            RemoveDraftAttachments(message.Body);
            // A draft is created in one JSON request, which cannot carry a body part over 1 MiB.
            if (HasLargeBody(message.Body))
                return new DeliveryResult(DeliveryResultKind.PermanentFailure, "large-body", "A message body over 1 MiB cannot be carried by a Microsoft Graph draft.");
            // A Graph message has a single body: ToGraphMessage keeps the HTML one.
            if (HasPlainAndHtmlBodies(message.Body))
                logger?.LogDebug("The draft carries the HTML body; the plain-text alternative is not submitted.");

            string messages = $"{graphBaseUrl}/v1.0/users/{Uri.EscapeDataString(mailbox)}/messages";
            string draftId;
            using (HttpRequestMessage create = await AuthorizedRequestAsync(HttpMethod.Post, messages, tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false))
            {
                create.Content = JsonContent.Create(ToGraphMessage(message, envelopeRecipients));
                using HttpResponseMessage created = await SendLoggedAsync(create, cancellationToken).ConfigureAwait(false);
                if (created.StatusCode != HttpStatusCode.Created)
                    return ExpectedGraphStatus(created, HttpStatusCode.Created, "draft creation");
                using JsonDocument draft = await ReadStrictJsonObjectAsync(created.Content, cancellationToken).ConfigureAwait(false);
                draftId = RequiredString(draft.RootElement, "id", 1024, "Draft creation response");
            }
            string draftUri = $"{messages}/{Uri.EscapeDataString(draftId)}";

            // Counts what this send has added, so the listing before a large upload can tell an
            // attachment already on the draft from one still to be uploaded.
            Dictionary<AttachmentIdentity, int> added = new();
            for (int index = 0; index < attachments.Count; index++)
            {
                MimePart part = attachments[index];
                string name = part.FileName ?? $"attachment-{index + 1}";
                string contentType = part.ContentType.MimeType;
                bool isInline = !part.IsAttachment;
                string? contentId = string.IsNullOrWhiteSpace(part.ContentId) ? null : part.ContentId;
                // The decoded content goes to a DeleteOnClose file, never to memory whole.
                await using FileStream content = CreateTemporaryDraftStream(protectedTemporaryDirectory);
                if (part.Content is not null)
                    await part.Content.DecodeToAsync(content, cancellationToken).ConfigureAwait(false);
                content.Position = 0;
                AttachmentIdentity identity = new(name, content.Length);
                DeliveryResult? failure;
                if (content.Length < InlineAttachmentLimitBytes)
                {
                    using HttpRequestMessage attach = await AuthorizedRequestAsync(HttpMethod.Post, draftUri + "/attachments", tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
                    byte[] bytes = new byte[content.Length];
                    await content.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
                    attach.Content = JsonContent.Create(new Dictionary<string, object?>
                    {
                        ["@odata.type"] = "#microsoft.graph.fileAttachment",
                        ["name"] = name,
                        ["contentType"] = contentType,
                        ["contentBytes"] = Convert.ToBase64String(bytes),
                        ["isInline"] = isInline,
                        ["contentId"] = contentId
                    });
                    using HttpResponseMessage attached = await SendLoggedAsync(attach, cancellationToken).ConfigureAwait(false);
                    failure = attached.StatusCode == HttpStatusCode.Created ? null : ExpectedDraftStatus(attached, HttpStatusCode.Created, "attachment creation");
                }
                else
                {
                    // A large attachment is uploaded only if the draft does not already hold it, so
                    // an upload whose completion answer was lost is not added twice.
                    Dictionary<AttachmentIdentity, int>? existing = await ExistingAttachmentCountsAsync(mailbox, draftId, tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
                    if (existing is null)
                        return new DeliveryResult(DeliveryResultKind.Retry, "draft-not-found", "Microsoft Graph draft no longer exists");
                    failure = existing.GetValueOrDefault(identity) > added.GetValueOrDefault(identity)
                        ? null
                        : await UploadLargeAttachmentAsync(mailbox, draftId, tenantId, clientId, certificateThumbprint, index, name, contentType, isInline, contentId, content, cancellationToken).ConfigureAwait(false);
                }
                if (failure is not null) return failure;
                added[identity] = added.GetValueOrDefault(identity) + 1;
            }

            using HttpRequestMessage send = await AuthorizedRequestAsync(HttpMethod.Post, draftUri + "/send", tenantId, clientId, certificateThumbprint, cancellationToken).ConfigureAwait(false);
            using HttpResponseMessage sent = await SendLoggedAsync(send, cancellationToken).ConfigureAwait(false);
            return DraftSubmissionResult(sent);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return FailureResult(exception);
        }
    }

    /// <summary>
    /// Turns a failure thrown during a submission into a result. Network, timeout and DNS failures
    /// retry; a Graph status raised by a helper is classified as a response would be; a malformed
    /// Graph answer, an identity or certificate failure blocks on configuration; a message MIME
    /// cannot express fails permanently.
    /// </summary>
    private static DeliveryResult FailureResult(Exception exception) => exception switch
    {
        GraphResponseException { StatusCode: { } status } graph => Classify(status, graph.RetryAfter),
        HttpRequestException => ExceptionResult(DeliveryResultKind.Retry, "network", exception),
        OperationCanceledException => ExceptionResult(DeliveryResultKind.Retry, "timeout", exception),
        IOException => ExceptionResult(DeliveryResultKind.Retry, "local-io", exception),
        JsonException => ExceptionResult(DeliveryResultKind.ConfigurationBlocked, "graph-protocol", exception),
        MsalException => ExceptionResult(DeliveryResultKind.ConfigurationBlocked, "identity", exception),
        FormatException => ExceptionResult(DeliveryResultKind.PermanentFailure, "mime", exception),
        _ => ExceptionResult(DeliveryResultKind.ConfigurationBlocked, "configuration", exception)
    };
}
