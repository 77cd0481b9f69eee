namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    using Contracts.BackgroundJobs;
    using Contracts.Exchange.MountabilityChecks;

    /// <summary>
    /// The factory for the queue's entry.
    /// </summary>
    public class MountabilityCheckQueueEntryFactory : IMountabilityCheckQueueEntryFactory
    {
        /// <summary>
        /// Handed to every entry this factory creates.
        /// </summary>
        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Initializes a new instance of the <see cref="MountabilityCheckQueueEntryFactory"/> class.
        /// </summary>
        /// <param name="backgroundJobService">The background job service.</param>
        public MountabilityCheckQueueEntryFactory(IBackgroundJobService backgroundJobService)
        {
            _backgroundJobService = backgroundJobService;
        }

        /// <summary>
        /// Create an IMountabilityCheckQueueEntry.
        /// </summary>
        /// <param name="mountabilityCheckJobRequest">The parameter to create message.</param>
        /// <param name="mountabilityQueueService">The IMountabilityQueueService.</param>
        /// <returns>A new IMountabilityCheckQueueEntry.</returns>
        public IMountabilityCheckQueueEntry Create(MountabilityCheckJobRequest mountabilityCheckJobRequest, IMountabilityCheckQueueService mountabilityQueueService)
        {
            // Each entry reports completion to the queue service passed in here, which is not
            // necessarily the one that owns this factory.
            return new MountabilityCheckQueueEntry(mountabilityCheckJobRequest, mountabilityQueueService, _backgroundJobService);
        }
    }
}
