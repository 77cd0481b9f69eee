namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// A raw mount over the whole chain of a volume image.
    /// </summary>
    public interface IVolumeImageReadOnlyFullRawMount : IVolumeImageReadOnlyRawMount
    {
        void ReadIndexEntry(ulong blockOffset, out ulong recordId);
    }
}
