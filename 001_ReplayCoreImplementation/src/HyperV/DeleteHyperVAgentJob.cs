/*
 * Deletes a single Hyper-V agent as a cancelable background job by running the inherited
 * DeleteAgent. On certain authentication, connection or server failures it raises a
 * HyperVAgentUnreachableEvent before rethrowing. JobActionInternal hands DeleteHyperVAgent to the
 * base job as its work.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using WCFClientBase;
using Microsoft.Http;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.HyperV
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "I haven't anything to dispose")]
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteHyperVAgent, IsCancelable = true, JobProgressUnitName = "machines")]
    public class DeleteHyperVAgentJob : DeleteAgentJob
    {
        public DeleteHyperVAgentJob(DeleteHyperVAgentJobRequest request)
            : base(request)
        {
        }

        /// <summary>
        /// Hides the base Request with the specific request type; the cast holds because the
        /// constructor only accepts a DeleteHyperVAgentJobRequest.
        /// </summary>
        public new DeleteHyperVAgentJobRequest Request => (DeleteHyperVAgentJobRequest)base.Request;

        protected override Action JobActionInternal
        {
            get
            {
                return DeleteHyperVAgent;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Less code.")]
        private void DeleteHyperVAgent()
        {
            // Single() throws unless the request carries exactly one agent id. The agent is read
            // before deletion so its parent id and host URI are still at hand in the catch block.
            var hypervAgent = AgentsStorage.AllAgents[Request.AgentIds.Single()];
            try
            {
                DeleteAgent();
            }
            catch (Exception ex)
            {
                // Only these auth, connection and server errors raise the unreachable event. Every
                // exception is rethrown, so any other error fails the job without an event.
                if (ex is AuthenticationException || //auth failed
                     ex is HttpUnauthorizedRequestException ||
                     ex is ClientServerErrorException || //url not found
                     ex is InvalidResponseException || //some server error
                     ex is ServiceMethodCallFailedException || ex is HttpStageProcessingException)
                {
                    IHyperVServerAgent hypervServer;
                    // The event names the parent Hyper-V server by display name when storage still
                    // holds it, and otherwise falls back to the agent's own host URI, so the event
                    // always has a name to show.
                    var hypervServerName =
                        AgentsStorage.HyperVServerAgents.TryGetValue(hypervAgent.ParentAgentId,
                                                                           out hypervServer)
                        ? hypervServer.DisplayName
                        : hypervAgent.Descriptor.HostUri.ToString();
                                       var hypervEventDetailsInfo = new HyperVEventDetailsInfo(hypervServerName);
                    EventGenerator.GenerateEvent<HyperVAgentUnreachableEvent, HyperVEventDetailsInfo>(hypervEventDetailsInfo);
                }
                // The bare throw keeps the original stack trace, so the base job sees the same
                // failure DeleteAgent raised.
                throw;
            }
        }
    }
}
