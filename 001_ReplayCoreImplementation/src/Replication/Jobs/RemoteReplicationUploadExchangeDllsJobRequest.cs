namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Receives the Exchange libraries that the source Core uploads.
    /// </summary>
    public class RemoteReplicationUploadExchangeDllsJobRequest : RemoteReplicationChildJobRequest
    {
        /// <summary>
        /// The Exchange versions whose libraries come (the source's upload job request names them).
        /// </summary>
        public Contracts.Exchange.ExchangeServerVersions ExchangeVersions { get; set; }
    }
}
