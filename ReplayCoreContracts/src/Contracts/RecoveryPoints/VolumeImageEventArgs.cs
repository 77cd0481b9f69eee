/*
 * Carries the volume image an event is about; the constructor sets it once, and it is read-only
 * after that.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    public class VolumeImageEventArgs : EventArgs
    {
        public VolumeImageEventArgs(IVolumeImage volumeImage)
        {
            VolumeImage = volumeImage;
        }

        public IVolumeImage VolumeImage { get; private set; }
    }
}
