/*
 * Declares a single method that fills a byte buffer, given an explicit uint fill size.
 */
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public interface IMemoryFillPattern
    {
        void Fill(IBuffer<byte> buffer, uint fillSize);
    }
}
