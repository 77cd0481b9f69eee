using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Oracle.LogTruncation;

namespace Replay.Core.Implementation.Oracle.LogTruncation
{
    /// <summary>
    /// Factory responsible for creating Oracle log truncation queue entry instances.
    /// </summary>
    public class OracleLogTruncationQueueEntryFactory : IOracleLogTruncationQueueEntryFactory
    {        
        /// <summary>
        /// The same service instance is passed to every entry this factory creates.
        /// </summary>
        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Creates a new instance of OracleLogTruncationQueueEntryFactory.
        /// </summary>
        /// <param name="backgroundService">Background job service.</param>
        public OracleLogTruncationQueueEntryFactory(IBackgroundJobService backgroundService)
        {
            _backgroundJobService = backgroundService;
        }

        /// <summary>
        /// Create new Oracle log truncation queue entry.
        /// </summary>
        /// <param name="request">The Oracle log truncation job request.</param>
        /// <returns>new Oracle log truncation queue entry instance.</returns>
        public IOracleLogTruncationQueueEntry Create(OracleLogTruncationJobRequest request)
        {
            // Each call returns a new queued entry with its own ID, even for a request that was
            // already used.
            return new OracleLogTruncationQueueEntry(request, _backgroundJobService);
        }
    }
}
