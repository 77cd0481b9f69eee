namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Containers.Contracts.Collections;

    /// <summary>
    /// A mount of a volume image; disposing it dismounts the image.
    /// </summary>
    public interface IVolumeImageMount : IDisposable
    {
        event EventHandler Dismounted;

        IVolumeImage VolumeImage { get; }

        ulong MaxBlockOffset { get; }

        IBitmap GetAllocatedBlocks();
    }
}
