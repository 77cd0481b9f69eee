/*
 * Creates a ValidatorBase from two inputs together: an agent VolumesCollection from storage
 * metadata and a RecoveryPointExportInfo from the recovery point contracts.
 */
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Export.Validation.SystemVolumeDiskLocation
{
    public interface ISystemVolumeDiskLocationValidationFactory
    {
        ValidatorBase CreateSystemVolumeDiskLocationValidator(VolumesCollection agentVolumes, RecoveryPointExportInfo recoveryPointExportInfo);
    }
}
