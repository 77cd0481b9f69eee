namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;

    /// <summary>
    /// Reads a volume image with the changes of a range of epochs only.
    /// </summary>
    public interface IVolumeImageReadOnlyPartialMount : IVolumeImageReadOnlyMount
    {
    }
}
