/*
 * Declares one asynchronous write from a byte buffer that returns a uint count.
 */
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Implementation.DedupeVolumeManager.PerformanceTests
{
    public interface IDataTarget
    {
        Task<uint> Write(IBuffer<byte> buffer);
    }
}
