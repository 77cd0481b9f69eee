namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Storage;

    /// <summary>
    /// The disks and volumes of a protected machine as the volume images of a recovery point describe them.
    /// </summary>
    public interface IRecoveryPointStorageMetadata : IStorageMetadata, IDisposable
    {
        new IEnumerable<IRecoveryPointVolumeMetadata> Volumes { get; }

        IEnumerable<IVolumeImage> VolumeImages { get; }

        /// <summary>
        /// Gets the metadata of the volume the image was taken of, or null.
        /// </summary>
        IRecoveryPointVolumeMetadata GetMetadataForVolumeImage(IVolumeImage volumeImage);

        /// <summary>
        /// Gets the disks, volumes and images as text, for the log.
        /// </summary>
        string PrettyPrint();
    }
}
