namespace Replay.Common.Containers.Contracts.Collections
{
    using System;

    /// <summary>
    /// A bitmap of the blocks of a volume.
    /// </summary>
    public interface IBitmap
    {
    }
}
