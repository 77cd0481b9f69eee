namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// What a snapshot builder needs to build an incremental snapshot that the agent writes straight into the repository.
    /// </summary>
    public class VolumeSnapshotBuilderParametersDirectToTarget : VolumeSnapshotBuilderParameters
    {
        public CancellationToken CancellationToken { get; set; }

        public Guid TransferSessionId { get; set; }

        /// <summary>
        /// Gets or sets the GUID name of the volume to transfer.
        /// </summary>
        public string VolumeName { get; set; }

        /// <summary>
        /// Gets or sets the blocks to transfer.
        /// </summary>
        public IBitmap Bitmap { get; set; }

        /// <summary>
        /// Gets or sets how many writes may run at once.
        /// </summary>
        public uint ParallelWrites { get; set; }
    }
}
