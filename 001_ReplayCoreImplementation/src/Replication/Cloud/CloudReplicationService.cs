/*
 * Starts cloud replication on demand by queuing one background job request per agent named in the
 * request.
 */
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Replication.Cloud
{
    public class CloudReplicationService : BaseService, ICloudReplicationService
    {
        #region Private Fields

        private readonly IBackgroundJobService _backgroundJobService;

        #endregion

      
        #region Constructors

        public CloudReplicationService(IBackgroundJobService backgroundJobService)
        {
            _backgroundJobService = backgroundJobService;
        }
        #endregion

        #region ICloudReplicationService Members
        public void ForceReplication(ForceCloudReplicationRequest request)
        {
            foreach (var agent in request.Agents)
            {
                // Each request carries exactly one agent id, as CloudReplicationJob's Single()
                // requires; CommandId is set to an empty string.
                var job = new CloudReplicationJobRequest { CommandId = string.Empty };
                job.AgentIds.Add(agent);
                _backgroundJobService.PushJobToStart(job);
            }
        }

        #endregion
    }
}
