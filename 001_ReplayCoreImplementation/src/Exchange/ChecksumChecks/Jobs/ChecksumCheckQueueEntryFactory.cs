/*
 * Creates checksum check queue entries, handing each one its request and the background job
 * service supplied at construction.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange.ChecksumChecks;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    public class ChecksumCheckQueueEntryFactory : IChecksumCheckQueueEntryFactory
    {
        readonly IBackgroundJobService _backgroundJobService;

        public ChecksumCheckQueueEntryFactory(IBackgroundJobService backgroundJobService)
        {
            _backgroundJobService = backgroundJobService;
        }

        public IChecksumCheckQueueEntry Create(ChecksumCheckJobRequest request)
        {
            return new ChecksumCheckQueueEntry(request, _backgroundJobService);
        }
    }
}
