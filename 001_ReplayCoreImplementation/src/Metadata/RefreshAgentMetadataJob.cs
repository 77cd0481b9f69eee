/*
 * Background child job that forces a metadata cache refresh for exactly one agent. A parent such
 * as RefreshAgentsMetadataJob creates it with a one-element agent id collection. It sets a
 * localized summary from the agent's display name during initialization, and does the refresh when
 * the job action runs.
 */
namespace Replay.Core.Implementation.Metadata
{
    using System;
    using System.Linq;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Metadata;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;

    [BackgroundJobStaticInfo(
        jobType: BackgroundJobType.RefreshAgentMetadataJob,
        IsCancelable = true,
        JobProgressUnitName = "none")]
    public class RefreshAgentMetadataJob : ChildBackgroundJob
    {
        public RefreshAgentMetadataJob(RefreshAgentMetadataJobRequest request)
            : base(request)
        {
        }

        public new RefreshAgentMetadataJobRequest Request => (RefreshAgentMetadataJobRequest)base.Request;

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        [ExternalDependency]
        public IAgentsStorage AgentsStorage { get; set; }

        protected override Action JobActionInternal => RefreshAgentMetadata;

        protected override void InitializeJobInternal()
        {
            // Single throws unless the request holds exactly one agent id. The agent's display
            // name is taken from the set of all known agents.
            IAgent agent = AgentsStorage.AllKnownAgents[Request.AgentIds.Single()];

            Summary = SafeFormatter.Format(MetadataLocalization.Culture, MetadataLocalization.RefreshAgentMetadata, agent.DisplayName);
        }

        private void RefreshAgentMetadata()
        {
            // The same single id is passed on, with the second argument fixed to true.
            MetadataCacheService.ForceAgentMetadataCacheUpdate(Request.AgentIds.Single(), true);
        }
    }
}
