/*
 * Creates queue entries, giving each one the background job service passed to this factory; each
 * Create call returns a new Enqueued entry with a fresh Id.
 */
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Oracle.IntegrityCheck.ExtensionMethods;
namespace Replay.Core.Implementation.Oracle.IntegrityCheck
{
	public class OracleIntegrityCheckQueueEntryFactory : IOracleIntegrityCheckQueueEntryFactory
	{
		public OracleIntegrityCheckQueueEntryFactory(IBackgroundJobService backgroundJobService)
		{
			_backgroundJobService = backgroundJobService;
		}

		public IOracleIntegrityCheckQueueEntry Create(OracleIntegrityCheckJobRequest request)
		{
			return new OracleIntegrityCheckQueueEntry(request, _backgroundJobService);
		}

		private readonly IBackgroundJobService _backgroundJobService;
	}
}
