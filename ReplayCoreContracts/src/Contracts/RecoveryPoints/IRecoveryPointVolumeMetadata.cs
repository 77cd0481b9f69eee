namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// A volume of a protected machine as a volume image of a recovery point describes it (its disks, name, boot flag
    /// and the rest of <see cref="Replay.Common.Contracts.Storage.IVolumeMetadata"/>).
    /// </summary>
    public interface IRecoveryPointVolumeMetadata : Replay.Common.Contracts.Storage.IVolumeMetadata
    {
        /// <summary>
        /// Gets the volume image taken of the volume.
        /// </summary>
        IVolumeImage VolumeImage { get; }
    }
}
