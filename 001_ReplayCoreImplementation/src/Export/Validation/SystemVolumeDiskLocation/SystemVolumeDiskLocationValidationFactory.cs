/*
 * Builds a new SystemVolumeDiskLocationValidator from the agent's volumes and the export info on
 * each call, leaving all checking to that validator.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.SystemVolumeDiskLocation
{
    public class SystemVolumeDiskLocationValidationFactory : ISystemVolumeDiskLocationValidationFactory
    {
        public ValidatorBase CreateSystemVolumeDiskLocationValidator(VolumesCollection agentVolumes, RecoveryPointExportInfo recoveryPointExportInfo)
        {
            return new SystemVolumeDiskLocationValidator(agentVolumes, recoveryPointExportInfo);
        }
    }
}
