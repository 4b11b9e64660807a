/*
 * Decides from a LicenseState whether a license must be revalidated, how long until that is due,
 * and whether submissions are allowed.
 */
namespace EvmeTec.Operations;

public static class LicensePolicy
{
    public static readonly TimeSpan ValidationInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Without both key and activation id nothing can be validated; otherwise a missing or future
    /// timestamp forces validation.
    /// </summary>
    public static bool ValidationDue(LicenseState state, DateTimeOffset now)
        => state is { LicenseKey: not null, ActivationId: not null } &&
           (state.LastValidatedAt is not { } last || last > now || now - last >= ValidationInterval);

    public static TimeSpan TimeUntilValidation(LicenseState state, DateTimeOffset now)
    {
        if (state is not { LicenseKey: not null, ActivationId: not null })
            return ValidationInterval;
        if (state.LastValidatedAt is not { } last || last > now)
            return TimeSpan.Zero;

        // Example: validated 20 hours ago leaves 4 hours; 30 hours ago clamps to zero.
        var remaining = ValidationInterval - (now - last);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Requires one past validation but not a recent one; an ExpiresAt equal to now already blocks.
    /// </summary>
    public static bool AllowsSubmission(LicenseState state, DateTimeOffset now) =>
        state.Status is "valid"
        && !string.IsNullOrWhiteSpace(state.ActivationId)
        && !string.IsNullOrWhiteSpace(state.LicenseKey)
        && state.LastValidatedAt.HasValue
        && (!state.ExpiresAt.HasValue || state.ExpiresAt.Value > now);
}
