using Microsoft.Extensions.Logging;
using EvmeTec.Operations;
using EvmeTec.Storage;

namespace EvmeTec.Graph;

public sealed partial class QueueDispatcher
{
    /// <summary>How long the loop waits when nothing is due, authorization is not ready or a claim failed.</summary>
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long dispatch stays paused after a configuration failure (see PausedBy).</summary>
    internal TimeSpan ConfigurationPause { get; init; } = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Temporary draft and normalized-MIME files carry recipient data, so they stay under the
        // storage root rather than the machine's temp folder.
        string temporaryDirectory = Path.Combine(configuration.StorageRoot, "graph-temp");
        bool awaitingAuthorization = false;
        try
        {
            await ReleaseStaleClaimsAsync(stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                if (!SetupConfiguration.IsDeliveryReady(configuration.Microsoft365))
                {
                    // Reported once per pause, not on every poll.
                    if (!awaitingAuthorization)
                        Report(() => logger.LogWarning(new EventId(2108, "dispatch_authorization_pending"),
                            "Microsoft 365 dispatch is paused until authorization is ready."));
                    awaitingAuthorization = true;
                    await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false);
                    continue;
                }
                awaitingAuthorization = false;
                DispatchMessage? claim;
                try
                {
                    claim = await queueStore.ClaimNextAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    Report(() => logger.LogWarning(new EventId(2105, "queue_claim_failed"),
                        "Durable queue claim failed; errorType={ErrorType}", exception.GetType().Name));
                    claim = null;
                }
                if (claim is null)
                {
                    await Task.Delay(PollInterval, stoppingToken).ConfigureAwait(false);
                    continue;
                }
                await DispatchAsync(claim, temporaryDirectory, stoppingToken).ConfigureAwait(false);
                if (configurationBlocked)
                {
                    await Task.Delay(ConfigurationPause, stoppingToken).ConfigureAwait(false);
                    configurationBlocked = false;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // A claim still in 'sending' goes back to retry at the next start.
        }
    }

    /// <summary>
    /// A failure here is left to the next start: the claim stays 'sending' until it is released.
    /// </summary>
    private async Task ReleaseStaleClaimsAsync(CancellationToken stoppingToken)
    {
        try { await queueStore.ReleaseStaleClaimsAsync(stoppingToken).ConfigureAwait(false); }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
        {
            Report(() => logger.LogWarning(new EventId(2107, "queue_transition_recovery_failed"),
                "Stale queue claims could not be released; errorType={ErrorType}", exception.GetType().Name));
        }
    }

    private async Task DispatchAsync(DispatchMessage claim, string temporaryDirectory, CancellationToken stoppingToken)
    {
        QueuedMessage message = claim.Message;
        Microsoft365Configuration microsoft365 = configuration.Microsoft365;
        using ReportingScope scope = new(logger, new Dictionary<string, object> { ["MessageId"] = message.Id, ["Attempt"] = claim.Attempt });
        DeliveryResult result;
        // Over the raw MIME limit only the draft path is left, and setup's large-message setting
        // decides whether that path may be used.
        if (message.SizeBytes > MimeClassifier.RawMimeLimitBytes && !microsoft365.LargeMessages)
        {
            result = new DeliveryResult(DeliveryResultKind.PermanentFailure, "large-messages-disabled",
                "Messages over 3 MiB need large-message delivery, which is disabled in setup.");
        }
        else
        {
            try
            {
                QueueStore.EnsureProtectedSpoolDirectory(temporaryDirectory);
                await using FileStream payload = new(message.PayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
                result = await graphTransport.SendAsync(microsoft365.TenantId!, microsoft365.ClientId!, microsoft365.RelayMailbox!,
                    microsoft365.CertificateThumbprint!, payload, message.SizeBytes, microsoft365.SharedMailbox, temporaryDirectory,
                    stoppingToken, message.Recipients).ConfigureAwait(false);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Exception content is never recorded: it can carry addresses or message text.
                result = new DeliveryResult(DeliveryResultKind.Retry, "dispatch-" + exception.GetType().Name,
                    "The message could not be submitted; exception content is not recorded.");
            }
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        int windowHours = configuration.Queue.RetryWindowHours;
        try
        {
            switch (result.Kind)
            {
                case DeliveryResultKind.Accepted:
                    await queueStore.MarkSentAsync(message.Id, CancellationToken.None).ConfigureAwait(false);
                    break;
                case DeliveryResultKind.Retry when !RetryPolicy.WindowExpired(message.CreatedAt, now, windowHours):
                    await queueStore.MarkFailedAsync(message.Id, false, "retry", result.Code, result.Detail,
                        RetryPolicy.NextAttemptAt(message.CreatedAt, now, windowHours, claim.Attempt, result.RetryAfter), CancellationToken.None).ConfigureAwait(false);
                    break;
                case DeliveryResultKind.ConfigurationBlocked:
                    // The message waits for the repair; it is not counted against it.
                    await queueStore.MarkFailedAsync(message.Id, false, "configuration", result.Code, result.Detail,
                        now + ConfigurationPause, CancellationToken.None).ConfigureAwait(false);
                    configurationBlocked = true;
                    Report(() => logger.LogWarning(new EventId(2102, "dispatch_configuration_paused"),
                        "Microsoft 365 dispatch paused after a configuration failure; code={Code}", result.Code));
                    break;
                default:
                    bool expired = result.Kind == DeliveryResultKind.Retry;
                    await queueStore.MarkFailedAsync(message.Id, true, expired ? "retry-window-expired" : "permanent", result.Code, result.Detail,
                        null, CancellationToken.None).ConfigureAwait(false);
                    Report(() => logger.LogWarning(new EventId(2103, "message_dead"),
                        "Queued message reached terminal delivery failure; code={Code}; retryWindowExpired={Expired}", result.Code, expired));
                    break;
            }
        }
        catch (Exception exception)
        {
            Report(() => logger.LogWarning(new EventId(2106, "queue_transition_failed"),
                "Queue state transition failed after a submission attempt; outcome={Outcome}; errorType={ErrorType}", result.Kind, exception.GetType().Name));
            // The message is put back for a later attempt; if even that fails it stays 'sending'
            // until the next start releases it.
            try
            {
                await queueStore.MarkFailedAsync(message.Id, false, "transition", "state-transition-failed",
                    "Queue state transition failed after a submission attempt.",
                    RetryPolicy.NextAttemptAt(message.CreatedAt, now, windowHours, claim.Attempt), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recovery)
            {
                Report(() => logger.LogWarning(new EventId(2107, "queue_transition_recovery_failed"),
                    "Queue transition recovery failed; errorType={ErrorType}", recovery.GetType().Name));
            }
        }
    }
}
