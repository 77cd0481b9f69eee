namespace Replay.Core.Implementation.Agents.Jobs
{
    using System;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Jobs;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Adds one machine to protection as the child of another job: the agent is created from the request (connected,
    /// paired and configured by the agents service) and then added to the Core with the agent added event.
    /// While it runs, the transfers of <see cref="AddAgentJobRequest.DependedAgentIds"/> wait for it.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.AddAgent, IsCancelable = true, JobProgressUnitName = "none")]
    public class AddAgentJob : ChildBackgroundJob
    {
        public AddAgentJob(AddAgentJobRequest request)
            : base(request)
        {
        }

        public new AddAgentJobRequest Request => (AddAgentJobRequest)base.Request;

        [ExternalDependency]
        public IAgentsService AgentsService { get; set; }

        protected override Action JobActionInternal
        {
            get { return AddAgent; }
        }

        protected override void InitializeJobInternal()
        {
            Summary = SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AddAgentJobSummary);
        }

        private void AddAgent()
        {
            CancellationToken.ThrowIfCancellationRequested();

            IAgent agent = AgentsService.CreateAgent(Request.AddAgentRequest);
            AgentsService.AddAgent(agent, true);
        }
    }
}
