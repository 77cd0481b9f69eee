namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// A lock held on volume images; disposing it releases them.
    /// </summary>
    public interface IVolumeImageLock : IDisposable
    {
        VolumeImageLockPurposeFlags LockPurposeFlags { get; }

        /// <summary>
        /// The volume image this lock holds (for a chain lock, the image that owns the chain).
        /// </summary>
        IVolumeImage LockedImage { get; }
    }
}
