/*
 * Signals that a queue's message-count or byte-size limit was reached.
 */
namespace EvmeTec.Storage;

public sealed class QueueCapacityExceededException(int maxMessages, long maxBytes)
    : InvalidOperationException($"Queue limit reached ({maxMessages} messages or {maxBytes} bytes).");
