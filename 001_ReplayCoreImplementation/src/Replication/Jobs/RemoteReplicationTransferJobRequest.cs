namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Receives the volume images that the transfer child of the source Core sends.
    /// </summary>
    public class RemoteReplicationTransferJobRequest : RemoteReplicationChildJobRequest
    {
    }
}
