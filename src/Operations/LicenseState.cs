/*
 * Snapshot of license status, validation and expiry times, activation identifiers.
 */
namespace EvmeTec.Operations;

public sealed record LicenseState(
    string Status,
    DateTimeOffset? LastValidatedAt,
    DateTimeOffset? ExpiresAt,
    string? ActivationId,
    string? LicenseKey = null);
