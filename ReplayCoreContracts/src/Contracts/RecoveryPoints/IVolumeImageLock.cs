namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// A lock held on volume images; disposing it releases them.
    /// </summary>
    public interface IVolumeImageLock : IDisposable
    {
        VolumeImageLockPurposeFlags LockPurposeFlags { get; }
    }
}
