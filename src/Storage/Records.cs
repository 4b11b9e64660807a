/*
 * Immutable records that carry storage data: queued message entries, message failure details,
 * per-device failed authentication counts, and a queue health summary that nests one
 * MessageFailure.
 */
using System;

namespace EvmeTec.Storage;

public sealed record QueueEntry(
    string Id,
    string State,
    DateTimeOffset CreatedAt,
    long SizeBytes,
    int RecipientCount,
    int AttemptCount,
    string? LastError)
{
    /// <summary>
    /// Optional values set through object initializers rather than the positional constructor, so
    /// callers may leave them out.
    /// </summary>
    public DateTimeOffset? NextAttemptAt { get; init; }
    public string? LastErrorClass { get; init; }
    public string? LastErrorCode { get; init; }
}

public sealed record MessageFailure(
    string State,
    string? ErrorClass,
    string? ErrorCode,
    string? ErrorText,
    DateTimeOffset CreatedAt)
{
    public string? MessageId { get; init; }
    public DateTimeOffset? NextAttemptAt { get; init; }
}

public sealed record FailedAuthentication(
    string DeviceId,
    long Count,
    DateTimeOffset LastFailedAt);

public sealed record QueueHealth(
    long Messages,
    long Bytes,
    DateTimeOffset? OldestCreatedAt,
    MessageFailure? RepresentativeMessageFailure,
    DateTimeOffset? LastMicrosoftAcceptedAt);
