namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Receives the Exchange libraries that the source Core uploads.
    /// </summary>
    public class RemoteReplicationUploadExchangeDllsJobRequest : RemoteReplicationChildJobRequest
    {
    }
}
