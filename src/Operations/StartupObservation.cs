/*
 * Records that hold observed startup events, or the reason they were unavailable.
 */
namespace EvmeTec.Operations;

internal sealed record StartupEvent(
    DateTimeOffset? ObservedAt,
    int EventId,
    int? Severity,
    string Reason);

internal sealed record StartupObservation(
    IReadOnlyList<StartupEvent> Events,
    string? UnavailableReason);
