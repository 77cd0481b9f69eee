/*
 * Deletes a Hyper-V server agent as a cancelable background job. It first blocks until the active
 * agent-deletion jobs whose server id the request involves have finished, then runs the inherited
 * DeleteAgent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.HyperV
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteHyperVServer, IsCancelable = true, JobProgressUnitName = "machines")]
    public class DeleteHyperVServerJob : DeleteAgentJob
    {
        public DeleteHyperVServerJob(DeleteHyperVServerJobRequest request)
            : base(request)
        {
        }

        public new DeleteHyperVServerJobRequest Request => (DeleteHyperVServerJobRequest)base.Request;

        protected override Action JobActionInternal
        {
            get
            {
                return DeleteHyperVServer;
            }
        }

        private void DeleteHyperVServer()
        {
            // The active jobs are read once into an array, so a matching agent job started after
            // this point is not waited for.
            var agentTasksToWaitFor =
                BackgroundJobsProvider.ActiveJobs.Where(x =>
                    x.Request is DeleteHyperVAgentJobRequest &&
                    Request.InvolvesAgentId(((DeleteHyperVAgentJobRequest)x.Request).ServerId))
                    .Select(x => x.Task)
                    .ToArray();
            try
            {
                // Blocks this job's thread; an empty array returns at once and the server is
                // deleted straight away.
                Task.WaitAll(agentTasksToWaitFor);
            }
            catch (AggregateException ex)
            {
                // Flatten unwraps nested aggregates so the check sees the leaf errors. For
                // example, one not-found and one authentication failure rethrows, and the server
                // is not deleted.
                if (ex.Flatten().InnerExceptions.All(x => x is Contracts.Agents.AgentNotFoundException))
                {
                    Logger.WarnException(ex, "Some Hyper-V agents already deleted.");
                }
                else
                {
                    throw;
                }
            }
            DeleteAgent();
        }
    }
}
