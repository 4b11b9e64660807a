/*
 * Decides whether one more message of the requested size fits within the message and byte caps,
 * counting reservations already held.
 */
namespace EvmeTec.Operations;

public static class QueueCapacity
{
    public static bool CanReserve(
        long messages,
        long bytes,
        int reservedMessages,
        long reservedBytes,
        int maxMessages,
        long maxBytes,
        long requestedBytes)
    {
        // The -1 keeps a slot for the requested message. With a maximum of 10 and 7 messages, at
        // most 2 may already be reserved.
        return messages >= 0 && bytes >= 0 &&
            reservedMessages >= 0 && reservedBytes >= 0 && requestedBytes >= 0 &&
            messages < maxMessages &&
            reservedMessages <= maxMessages - messages - 1 &&
            bytes <= maxBytes &&
            reservedBytes <= maxBytes - bytes &&
            requestedBytes <= maxBytes - bytes - reservedBytes;
    }
}
