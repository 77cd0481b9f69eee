namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// A volume of a protected machine as a volume image of a recovery point describes it.
    /// </summary>
    public interface IRecoveryPointVolumeMetadata
    {
        /// <summary>
        /// Gets the volume image taken of the volume.
        /// </summary>
        IVolumeImage VolumeImage { get; }

        /// <summary>The disks the volume lies on.</summary>
        global::System.Collections.Generic.ICollection<Replay.Common.Contracts.Storage.IDiskMetadata> Disks { get; }

        /// <summary>The name of the volume as a person sees it.</summary>
        string DisplayName { get; }

        /// <summary>Whether the machine starts from the volume.</summary>
        bool IsBoot { get; }
    }
}
