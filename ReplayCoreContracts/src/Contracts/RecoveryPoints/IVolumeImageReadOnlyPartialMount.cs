namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// Reads a volume image with the changes of a range of epochs only.
    /// </summary>
    public interface IVolumeImageReadOnlyPartialMount : IVolumeImageReadOnlyMount
    {
        /// <summary>
        /// Gets the blocks that the epoch range changed (those a delta rollback must send).
        /// </summary>
        IBitmap GetChangedBlocks();
    }
}
