/*
 * Refuses an export whose selected system volume does not start on the agent's lowest-numbered
 * disk, logging a warning and throwing SystemVolumeIsLocatedOnNonFirstDiskException.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.Validation.SystemVolumeDiskLocation
{
    public class SystemVolumeDiskLocationValidator : ValidatorBase
    {
        private readonly RecoveryPointExportInfo _recoveryPointExportInfo;
        private readonly VolumesCollection _agentVolumes;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public SystemVolumeDiskLocationValidator(VolumesCollection agentVolumes, RecoveryPointExportInfo recoveryPointExportInfo)
        {
            _agentVolumes = agentVolumes;
            _recoveryPointExportInfo = recoveryPointExportInfo;
        }

        public override void Validate()
        {
            // A system volume counts only if its GuidName is among the selected volumes; if none
            // is selected, no check runs.
            var systemVolume = _agentVolumes.FirstOrDefault(agentVolume => agentVolume.IsSystem && _recoveryPointExportInfo.SelectedVolumes.Any(x => x == agentVolume.Name.GuidName));
            var agentDiskNumbers = _agentVolumes.SelectMany(agentVolume => agentVolume.DiskNumbers).ToList();
            agentDiskNumbers.Sort();
            if (systemVolume != null)
            {
                // Only the volume's first listed disk is compared, and an empty DiskNumbers makes
                // First throw InvalidOperationException. For example, with volumes on disks 0 and
                // 1 and the system volume on disk 1, 1 > 0 and the check fails; with the system
                // volume on disk 0, it passes.
                var systemVolumeDiskNumger = systemVolume.DiskNumbers.First();
                if (systemVolumeDiskNumger > agentDiskNumbers.First())
                {
                    var message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.TheSystemVolumeIsLocatedOnNonFirstDisk, systemVolumeDiskNumger);
                    _logger.Warn(ExportLocalization.TheSystemVolumeIsLocatedOnNonFirstDisk, systemVolumeDiskNumger);
                    throw new SystemVolumeIsLocatedOnNonFirstDiskException(message);
                }
            }
        }
    }
}
