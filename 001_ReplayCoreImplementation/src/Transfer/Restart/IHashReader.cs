/*
 * For the blocks set in a bitmap, reads an array of UInt64 values and a byte array, returned
 * together as one pair.
 */
using System;
using System.Threading;

using Replay.Common.Containers.Contracts.Collections;

namespace Replay.Core.Implementation.Transfer.Restart
{
    public interface IHashReader : IDisposable
    {
        Tuple<UInt64[], byte[]> Read(IBitmap blocksToRead, CancellationToken cancellationToken);
    }
}
