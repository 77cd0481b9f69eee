/*
 * Checks a cluster transfer request against the volumes that the cluster's node agents actually
 * report, and narrows the request to those volumes. Validate queries each node through
 * TryGetSummaryMetadata, which turns any failure into null so that node is skipped as offline. It
 * throws ClusterTransferRequestValidationException when no node answers or no requested volume is
 * found. It raises an event for requested volumes that are missing, then rewrites
 * Request.VolumeNames in place.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Implementation.Transfer.Validation.Implementation
{
    public sealed class ClusterTransferValidator : TransferRequestValidatorBase
    {
        private readonly IEventGenerator _eventGenerator;

        private readonly CancellationToken _cancellationToken;

        public ClusterTransferValidator(TransferRequest request, IAgentsProvider agentsProvider,
            IEventGenerator eventGenerator, CancellationToken cancellationToken)
            : base(request, agentsProvider)
        {
            _eventGenerator = eventGenerator;
            _cancellationToken = cancellationToken;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "As designed")]
        public override void Validate()
        {
            var clusterAgent = AgentsProvider.ClusterAgents[Request.AgentId];

            var clusterVolumeNames = new VolumeNameCollection();
            // A node that answers counts as online even when it reports no volumes.
            var allAgentsOffline = true;
            foreach (var clusterNodeAgent in clusterAgent.ClusterNodeAgents)
            {
                var summaryMetadata = TryGetSummaryMetadata(clusterNodeAgent);
                if (summaryMetadata == null)
                    continue;

                allAgentsOffline = false;
                clusterVolumeNames.AddRange(summaryMetadata.Volumes.Select(volume => volume.Name));
            }

            if (allAgentsOffline)
            {
                Logger.Error("No agents online on all of the protected nodes for {0}", clusterAgent.ClusterName);
                throw new ClusterTransferRequestValidationException(TransferLocalization.NoAgentsOnline);
            }

            // Intersect keeps each name once, so a volume reported by several nodes counts once.
            // For example, nodes reporting C,D and D,E with a request for D,F give D as available
            // and F as unavailable.
            var availableVolumeNames = new VolumeNameCollection(clusterVolumeNames.Intersect(Request.VolumeNames));
            if (!availableVolumeNames.Any())
            {
                throw new ClusterTransferRequestValidationException(TransferLocalization.NoSharedVolumesOnProtectedAgents);
            }

            var unavailableVolumeNames = new VolumeNameCollection(Request.VolumeNames.Where(name => !availableVolumeNames.Contains(name)));
            // Missing volumes do not fail validation; they are only reported, with their names
            // joined by VolumeNameCollection.ToString.
            if (unavailableVolumeNames.Any())
            {
                var details = new TransferEventDetailsInfo
                              {
                                  AgentIds = new AgentIdsCollection { clusterAgent.Id },
                                  VolumeNames = unavailableVolumeNames.ToString()
                              };
                _eventGenerator.GenerateEvent<ClusterTransferUnreachableVolumesEvent, TransferEventDetailsInfo>(details);
            }

            // The caller's request is changed here, so after Validate returns it holds only the
            // available names, in the order the nodes reported them.
            Request.VolumeNames.Clear();
            Request.VolumeNames.AddRange(availableVolumeNames);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not throw")]
        private AgentSummaryMetadata TryGetSummaryMetadata(IAgent clusterNodeAgent)
        {
            // Every exception is caught and only traced, so one unreachable node never aborts
            // validation; the null result makes Validate treat that node as offline.
            try
            {
                return clusterNodeAgent.GetSummaryMetadata(_cancellationToken);
            }
            catch (System.Exception e)
            {
                Logger.TraceException(e, "Failed to obtain metadata from cluster node {0}.", clusterNodeAgent.DisplayName);
                return null;
            }
        }
    }
}
