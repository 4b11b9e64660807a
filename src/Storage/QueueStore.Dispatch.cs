namespace EvmeTec.Storage;

public sealed partial class QueueStore
{
    /// <summary>
    /// Puts claims left in 'sending' by a stopped dispatcher back to retry, as startup
    /// reconciliation does as its first step, without touching the spool. The dispatcher is the only claimer, so when
    /// it starts every 'sending' row belongs to a process that is gone.
    /// </summary>
    public async Task ReleaseStaleClaimsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var release = connection.CreateCommand();
        release.CommandText = "UPDATE messages SET state='retry', next_attempt_ms=NULL WHERE state='sending'";
        await release.ExecuteNonQueryAsync(cancellationToken);
    }
}
