/*
 * Computes retry timing for queued items. Backoff grows with the attempt number and is randomized
 * within ±20%, or taken from a server-supplied delay. NextAttemptAt never schedules past the end
 * of the retry window, which is measured from creation time.
 */
namespace EvmeTec.Graph;

public static class RetryPolicy
{
    public static bool WindowExpired(DateTimeOffset createdAt, DateTimeOffset now, int retryWindowHours) =>
        now - createdAt >= TimeSpan.FromHours(retryWindowHours);

    public static TimeSpan Delay(int attempt, TimeSpan? serverDelay = null)
    {
        // A server delay is used exactly as given, with no jitter. NextAttemptAt still clamps it
        // to the window deadline.
        if (serverDelay.HasValue) { return serverDelay.Value; }
        var baseSeconds = attempt switch { <= 1 => 15, 2 => 30, 3 => 60, 4 => 120, 5 => 300, 6 => 600, _ => 900 };
        // The jitter factor lies between 0.8 and 1.2. For example, attempt 3 yields between 48 and
        // 72 seconds.
        var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
        return TimeSpan.FromSeconds(baseSeconds * jitter);
    }

    public static DateTimeOffset NextAttemptAt(DateTimeOffset createdAt, DateTimeOffset now, int retryWindowHours, int attempt, TimeSpan? serverDelay = null)
    {
        var window = TimeSpan.FromHours(retryWindowHours);
        // Clamping to MaxValue avoids overflow when adding the window to a very late creation
        // time.
        var deadline = createdAt > DateTimeOffset.MaxValue - window ? DateTimeOffset.MaxValue : createdAt + window;
        if (deadline <= now) { return now; }
        var delay = Delay(attempt, serverDelay);
        if (delay <= TimeSpan.Zero) { return now; }
        var remaining = deadline - now;
        // For example, with creation at 10:00, a 1-hour window, now at 10:58 and attempt 5 giving
        // 240–360 seconds, the delay exceeds the 2 minutes remaining, so 11:00 is returned.
        return delay >= remaining ? deadline : now.Add(delay);
    }
}
