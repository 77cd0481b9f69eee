/*
 * Runs two checks in order and throws an ExportException at the first failure: first, whether the
 * exported volumes are still protected; then, for each recovery point, whether the exported volume
 * images have a base image in their chain. An empty list of exported volumes means "every volume",
 * which skips the first check and lets every image of each point into the second. The checks read
 * the providers' state at Validate time, not at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.CanStartExport
{
    /// <summary>
    /// Decides whether an export of recovery points can start: a virtual standby export (normal priority) exports only
    /// volumes the machine still protects, and every exported volume image of the recovery points has a full chain
    /// (a base image), since a machine can't be built from incremental images alone.
    /// </summary>
    public class CanStartExportValidator : ValidatorBase
    {
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly Guid _agentId;
        private readonly AgentExportConfiguration _exportConfiguration;
        private readonly IEnumerable<string> _recoveryPointIds;
        private readonly ExportJobPriority _priority;

        public CanStartExportValidator(IAgentsProvider agentsProvider, IRecoveryPointsProvider recoveryPointsProvider, Guid agentId,
            AgentExportConfiguration exportConfiguration, IEnumerable<string> recoveryPointIds, ExportJobPriority priority)
        {
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _agentId = agentId;
            _exportConfiguration = exportConfiguration;
            // A null list becomes empty, so the chain loop below simply does nothing.
            _recoveryPointIds = recoveryPointIds ?? Enumerable.Empty<string>();
            _priority = priority;
        }

        public override void Validate()
        {
            // GUID names are collected because the comparisons below match volumes by GuidName,
            // ignoring case.
            var exportedVolumes = _exportConfiguration == null || _exportConfiguration.ExportedVolumeNames == null
                ? new List<string>()
                : _exportConfiguration.ExportedVolumeNames.Select(volume => volume.GuidName).ToList();

            IProtectedAgent agent;
            // An agent missing from ProtectedAgents skips this check rather than failing it, as do
            // any priority other than Normal and an empty export list.
            if (_priority == ExportJobPriority.Normal && exportedVolumes.Any() && _agentsProvider.ProtectedAgents.TryGetValue(_agentId, out agent))
            {
                var protectedVolumes = agent.Configuration.OfProtection.Get().SelectVolumeNames().Select(volume => volume.GuidName).ToList();
                // Example: exporting {A, B} while the protection configuration lists only {a}
                // fails on B; A matches a because case is ignored.
                if (exportedVolumes.Any(volume => !protectedVolumes.Contains(volume, StringComparer.OrdinalIgnoreCase)))
                {
                    throw new ExportException(ExportLocalization.ExportCannotStartForUnprotectedVolumes);
                }
            }

            foreach (string recoveryPointId in _recoveryPointIds)
            {
                IRecoveryPoint recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(recoveryPointId);
                // With no exported volumes listed, every image of the point is kept; otherwise
                // only images of listed volumes. Images of volumes not exported never block the
                // export.
                var volumeImages = recoveryPoint.VolumeImages
                    .Where(image => !exportedVolumes.Any() || exportedVolumes.Contains(image.VolumeName.GuidName, StringComparer.OrdinalIgnoreCase));
                // An image fails when no image in its chain is a base image. The loop stops at the
                // first recovery point with such an image.
                if (volumeImages.Any(image => !image.GetImageChain().Any(chainImage => chainImage.IsBaseImage)))
                {
                    throw new ExportException(ExportLocalization.ExportCannotStartRPChainNotFull);
                }
            }

            // Reached only when both checks pass.
            base.Validate();
        }
    }
}
