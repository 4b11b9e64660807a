/*
 * Builds a status snapshot for administrators by querying the queue store for health, totals,
 * spool capacity, failed authentications and the dead-message count, then folding in optional
 * listener, dispatcher, configuration and licence state. ReadAsync is the single entry point, and
 * any optional input passed as null leaves its related fields at a neutral value. The record
 * serializes to JSON under fixed property names, and NeedsAttention sums up whether any listed
 * problem is present. A separate helper sends a small test message through the Graph transport
 * from the configured relay mailbox.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using EvmeTec.Graph;
using EvmeTec.Policy;
using EvmeTec.Smtp;
using EvmeTec.Storage;

namespace EvmeTec.Operations;

/// <summary>
/// The positional values carry JsonRequired, so deserializing JSON that omits any of them fails
/// even where the type is nullable.
/// </summary>
internal sealed record AdminStatus(
    [property: JsonRequired, JsonPropertyName("smtpAcceptingMessages")] bool? SmtpAcceptingMessages,
    [property: JsonRequired, JsonPropertyName("queueMessages")] long QueueMessages,
    [property: JsonRequired, JsonPropertyName("queueBytes")] long QueueBytes,
    [property: JsonRequired, JsonPropertyName("spoolCapacityMessages")] long SpoolCapacityMessages,
    [property: JsonRequired, JsonPropertyName("spoolCapacityBytes")] long SpoolCapacityBytes,
    [property: JsonRequired, JsonPropertyName("oldestQueuedAt")] DateTimeOffset? OldestQueuedAt,
    [property: JsonRequired, JsonPropertyName("representativeMessageFailure")] MessageFailure? RepresentativeMessageFailure,
    [property: JsonRequired, JsonPropertyName("lastMicrosoftAcceptedAt")] DateTimeOffset? LastMicrosoftAcceptedAt,
    [property: JsonRequired, JsonPropertyName("failedAuthentications")] IReadOnlyList<FailedAuthentication> FailedAuthentications)
{
    [JsonPropertyName("service")]
    public string Service => "running";
    [JsonPropertyName("smtpListener")]
    public string SmtpListener { get; init; } = "unknown";
    [JsonPropertyName("intakeLimitation")]
    public string? IntakeLimitation { get; init; }
    [JsonPropertyName("dispatchPausedBy")]
    public string? DispatchPausedBy { get; init; }
    [JsonPropertyName("deadMessages")]
    public long DeadMessages { get; init; }
    /// <summary>
    /// True when the listener is unavailable, intake is limited, dispatch is paused, any message is
    /// dead or logging is degraded; an "unknown" listener state alone does not count.
    /// </summary>
    internal bool NeedsAttention => SmtpListener == "unavailable" || IntakeLimitation is not null
        || DispatchPausedBy is not null || DeadMessages > 0 || LoggingDegraded;
    [JsonPropertyName("loggingDegraded")]
    public bool LoggingDegraded { get; init; }
    [JsonPropertyName("loggingLastFailureAt")]
    public DateTimeOffset? LoggingLastFailureAt { get; init; }
    internal static async Task<AdminStatus> ReadAsync(QueueStore store, CancellationToken cancellationToken,
        SmtpIngress? ingress = null, QueueDispatcher? dispatcher = null, AppConfiguration? configuration = null,
        LicenseService? license = null)
    {
        var health = await store.GetQueueHealthAsync(cancellationToken); var total = await store.GetQueueTotalsAsync(cancellationToken);
        var capacity = await store.GetSpoolCapacityTotalsAsync(cancellationToken);
        var failedAuthentications = await store.GetFailedAuthenticationsAsync(cancellationToken);
        // The licence check comes first, so when both the licence and capacity block intake only
        // the licence message is reported. Capacity counts as reached at equality, e.g. 1000
        // spooled messages with MaxMessages 1000.
        var limitation = license is not null && !license.AllowsSubmission(DateTimeOffset.UtcNow)
            ? "licence does not permit new submissions"
            : configuration is not null && (capacity.Messages >= configuration.Queue.MaxMessages
                || capacity.Bytes >= configuration.Queue.MaxBytes) ? "spool capacity reached" : null;
        // False when the listener is known not to be listening or intake is limited, and otherwise
        // null rather than true, because submission is not probed here.
        return new AdminStatus(ingress?.IsListening == false || limitation is not null ? false : null,
            total.Messages, total.Bytes, capacity.Messages, capacity.Bytes, health.OldestCreatedAt,
            health.RepresentativeMessageFailure, health.LastMicrosoftAcceptedAt, failedAuthentications)
        { SmtpListener = ingress is null ? "unknown" : ingress.IsListening
            ? $"bound on {ingress.BoundEndpoint} (submission not probed)" : "unavailable", IntakeLimitation = limitation,
            DispatchPausedBy = configuration is not null && !SetupConfiguration.IsDeliveryReady(configuration.Microsoft365)
                ? "Microsoft 365 authorization is not ready" : dispatcher?.PausedBy,
            DeadMessages = await store.CountByStateAsync("dead", cancellationToken) };
    }
}
internal static class AdminTestDelivery
{
    internal static async Task<DeliveryResult> SendAsync(AppConfiguration configuration,
        GraphTransport transport, string recipient, CancellationToken cancellationToken)
    {
        SetupConfiguration.RequireAuthorizationReady(configuration.Microsoft365, "test delivery");
        recipient = DevicePolicy.CanonicalizeMailbox(recipient);
        var body = $"From: {configuration.Microsoft365.RelayMailbox}\r\nTo: {recipient}\r\nSubject: evmetec test\r\nDate: {DateTimeOffset.UtcNow:R}\r\nMessage-ID: <evmetec-test-{Guid.NewGuid():N}>\r\n\r\nThis is an evmetec connectivity test.\r\n";
        await using var payload = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
        return await transport.SendAsync(configuration.Microsoft365.TenantId,
            configuration.Microsoft365.ClientId, configuration.Microsoft365.RelayMailbox,
            configuration.Microsoft365.CertificateThumbprint, payload, payload.Length, false, null, cancellationToken);
    }
}
