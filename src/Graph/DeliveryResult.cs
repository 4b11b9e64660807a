using System.Net;

namespace EvmeTec.Graph;

/// <summary>
/// Accepted is the default value: only a default kind counts as a successful submission.
/// </summary>
public enum DeliveryResultKind
{
    Accepted,
    Retry,
    PermanentFailure,
    ConfigurationBlocked
}

public enum MimeDeliveryPath
{
    RawMime,
    DraftWithAttachments,
    Unsupported
}

public sealed record DeliveryResult(DeliveryResultKind Kind, string Code, string Detail, TimeSpan? RetryAfter = null);

public sealed class GraphResponseException(HttpStatusCode status, TimeSpan? retryAfter)
    : HttpRequestException($"Microsoft Graph returned HTTP {(int)status}.", null, status)
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
