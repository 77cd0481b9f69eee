namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// Handed to a direct replication of a snapshot file, so that the replication of the whole
    /// recovery point can end it.
    /// </summary>
    public class DirectReplicationTerminationBundle
    {
    }
}
