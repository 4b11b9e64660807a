/*
 * Holds the outcome of each health check and a live report that reduces them to a process exit
 * code.
 */
namespace EvmeTec.Operations;
public sealed record DoctorCheck(
    string Name,
    string Status,
    string Evidence,
    string? CorrectiveAction = null)
{
    /// <summary>
    /// Impact fields default to "not-assessed" unless set.
    /// </summary>
    public string AcceptedMailImpact { get; init; } = "not-assessed";
    public string NewIntakeImpact { get; init; } = "not-assessed";
}

internal sealed record LiveDoctorReport(
    int schema_version,
    string mode,
    DateTimeOffset observed_at,
    IReadOnlyList<DoctorCheck> checks)
{
    /// <summary>
    /// Returns 0 only when there is at least one check and every status is PASS or WARN. An empty
    /// list exits 1.
    /// </summary>
    internal int ExitCode =>
        checks.Count != 0 &&
            !checks.Any(check => check.Status is not ("PASS" or "WARN"))
        ? 0
        : 1;

    internal static LiveDoctorReport Create(IReadOnlyList<DoctorCheck> checks) =>
        new(1, "live", DateTimeOffset.UtcNow, checks);
}
