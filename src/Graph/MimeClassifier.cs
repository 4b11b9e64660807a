/*
 * Chooses how a mail message is delivered through Graph. Messages at or under 3 MiB take the raw
 * MIME path without any structural check. Larger messages are parsed and accepted for the
 * draft-with-attachments path only when two checks both pass. The tree must use only mixed,
 * alternative or related multiparts, with text bodies, attachments and Content-ID images. It must
 * also have at most one inline plain and one inline HTML body. Anything else is marked Unsupported
 * with a reason.
 */
using MimeKit;
using MimeKit.Text;

namespace EvmeTec.Graph;

public sealed record MimeClassification(MimeDeliveryPath Path, string? Reason = null);

public static class MimeClassifier
{
    /// <summary>
    /// 3 * 1024 * 1024 = 3,145,728 bytes. This is an inclusive limit, so a message of exactly this
    /// size still goes raw.
    /// </summary>
    public const long RawMimeLimitBytes = 3 * 1024 * 1024;

    public static MimeClassification Classify(Stream message, long sizeBytes)
    {
        // The size comes from the caller rather than from the stream, and small messages are never
        // parsed.
        if (sizeBytes <= RawMimeLimitBytes) { return new(MimeDeliveryPath.RawMime); }
        // Only FormatException from parsing becomes an Unsupported result carrying the parser's
        // message. Other exceptions propagate to the caller.
        try { return Classify(MimeMessage.Load(ParserOptions.Default.Clone(), message, true), sizeBytes); }
        catch (FormatException ex) { return new(MimeDeliveryPath.Unsupported, ex.Message); }
    }

    public static MimeClassification Classify(MimeMessage message, long sizeBytes)
    {
        if (sizeBytes <= RawMimeLimitBytes) { return new(MimeDeliveryPath.RawMime); }
        if (message.Body is null || !IsSupported(message.Body) || !HasUnambiguousBody(message.Body))
        {
            return new(MimeDeliveryPath.Unsupported, "MIME structure is not supported by the large-message Graph path.");
        }
        return new(MimeDeliveryPath.DraftWithAttachments);
    }

    private static bool IsSupported(MimeEntity entity)
    {
        // Embedded messages are rejected at any depth.
        if (entity is MessagePart) { return false; }
        if (entity is Multipart multipart)
        {
            // A multipart that has its own disposition or Content-ID is rejected, even when its
            // subtype is allowed.
            if (multipart.ContentDisposition is not null || !string.IsNullOrWhiteSpace(multipart.ContentId)) { return false; }
            if (!multipart.ContentType.MediaSubtype.Equals("mixed", StringComparison.OrdinalIgnoreCase) &&
                !multipart.ContentType.MediaSubtype.Equals("alternative", StringComparison.OrdinalIgnoreCase) &&
                !multipart.ContentType.MediaSubtype.Equals("related", StringComparison.OrdinalIgnoreCase)) { return false; }
            // Alternative children must pass the stricter IsAlternativeBody test in addition to
            // the recursive IsSupported check below.
            if (multipart.ContentType.MediaSubtype.Equals("alternative", StringComparison.OrdinalIgnoreCase) &&
                multipart.Any(child => !IsAlternativeBody(child))) { return false; }
            return multipart.All(IsSupported);
        }
        if (entity is not MimePart part) { return false; }
        var media = part.ContentType.MediaType;
        var subtype = part.ContentType.MediaSubtype;
        // A part named winmail.dat is rejected by file name alone, whatever its content type.
        if (string.Equals(part.FileName, "winmail.dat", StringComparison.OrdinalIgnoreCase)) { return false; }
        if (media.Equals("application", StringComparison.OrdinalIgnoreCase) &&
            new[] { "ms-tnef", "vnd.ms-tnef", "pkcs7-mime", "x-pkcs7-mime", "pkcs7-signature", "x-pkcs7-signature" }.Contains(subtype, StringComparer.OrdinalIgnoreCase)) { return false; }
        // Any other attachment is accepted regardless of type, so these checks only constrain the
        // body structure.
        if (part.IsAttachment) { return true; }
        if (!string.IsNullOrWhiteSpace(part.ContentId)) { return media.Equals("image", StringComparison.OrdinalIgnoreCase); }
        // An explicit inline disposition together with a file name fails. For example, an inline
        // report.pdf is rejected here, and the same part without a file name would fail at the
        // text check below.
        if (part.ContentDisposition?.IsAttachment is false && !string.IsNullOrWhiteSpace(part.FileName)) { return false; }
        return media.Equals("text", StringComparison.OrdinalIgnoreCase) && (subtype.Equals("plain", StringComparison.OrdinalIgnoreCase) || subtype.Equals("html", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An alternative branch is either a bare plain or HTML text part with no disposition,
    /// Content-ID or file name, or a multipart/related block.
    /// </summary>
    private static bool IsAlternativeBody(MimeEntity entity)
    {
        if (entity is TextPart text)
        {
            return !text.IsAttachment && text.ContentDisposition is null && string.IsNullOrWhiteSpace(text.ContentId) &&
                string.IsNullOrWhiteSpace(text.FileName) && (text.IsPlain || text.IsHtml);
        }
        // A related block qualifies only if its first child is an inline HTML part and at least
        // one more child follows it.
        if (entity is not Multipart related ||
            !related.ContentType.MediaSubtype.Equals("related", StringComparison.OrdinalIgnoreCase) ||
            related.ContentDisposition is not null ||
            !string.IsNullOrWhiteSpace(related.ContentId) ||
            related.Count < 2 ||
            related[0] is not TextPart { IsHtml: true } html ||
            html.IsAttachment ||
            html.ContentDisposition is not null ||
            !string.IsNullOrWhiteSpace(html.ContentId) ||
            !string.IsNullOrWhiteSpace(html.FileName)) { return false; }
        // Every child after the HTML root must be a non-attachment image referenced by Content-ID.
        return related.Skip(1).All(child => child is MimePart image &&
            !image.IsAttachment &&
            image.ContentType.MediaType.Equals("image", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(image.ContentId));
    }

    /// <summary>
    /// Body text parts are inline text parts without a Content-ID. For example, two inline
    /// text/plain parts under multipart/mixed fail, while a text/plain attachment is skipped and
    /// does not count.
    /// </summary>
    private static bool HasUnambiguousBody(MimeEntity body)
    {
        var plainCount = 0;
        var htmlCount = 0;
        foreach (var part in LeafParts(body))
        {
            if (part is not TextPart text || part.IsAttachment || !string.IsNullOrWhiteSpace(part.ContentId)) { continue; }
            if (text.IsPlain && ++plainCount > 1) { return false; }
            if (text.IsHtml && ++htmlCount > 1) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Traversal is depth-first in document order. A non-multipart entity, including a message
    /// part, is yielded as a single leaf.
    /// </summary>
    private static IEnumerable<MimeEntity> LeafParts(MimeEntity entity)
    {
        if (entity is Multipart multipart)
        {
            foreach (var child in multipart)
            {
                foreach (var leaf in LeafParts(child)) { yield return leaf; }
            }
            yield break;
        }
        yield return entity;
    }
}
