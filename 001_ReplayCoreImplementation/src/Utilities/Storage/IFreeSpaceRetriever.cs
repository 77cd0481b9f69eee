/*
 * Returns the available free space on a target path as an unsigned 64-bit count.
 */
using System;

namespace Replay.Core.Implementation.Utilities.Storage
{
    public interface IFreeSpaceRetriever
    {
        UInt64 GetAvailableFreeSpaceOn(string targetPath);
    }
}
