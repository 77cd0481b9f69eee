/*
 * Declares one asynchronous read into a byte buffer that returns a uint count.
 */
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public interface IDataSource
    {
        Task<uint> Read(IBuffer<byte> buffer);
    }
}
