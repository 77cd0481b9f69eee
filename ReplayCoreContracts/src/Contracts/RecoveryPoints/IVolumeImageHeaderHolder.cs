namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// Reads the header of a volume image once and keeps it.
    /// </summary>
    public interface IVolumeImageHeaderHolder
    {
        VolumeImageHeader ReadVolumeImageHeader();

        VolumeImageHeaderLight ReadVolumeImageHeaderLight();

        void WriteVolumeImageHeader(VolumeImageHeader header);
    }
}
