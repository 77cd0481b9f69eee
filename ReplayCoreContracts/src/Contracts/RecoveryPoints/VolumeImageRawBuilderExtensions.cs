using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.RecoveryPoints
{
    /// <summary>
    /// The form of StartWriteKeys that callers without record states use (they pass null): the states are record
    /// indexes then.
    /// </summary>
    public static class VolumeImageRawBuilderExtensions
    {
        public static Task StartWriteKeys(this IVolumeImageRawBuilder builder, IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets,
            IBuffer<ulong> recordState, Action<ulong, ulong, int> cacheMissCallback, uint recordCount)
        {
            if (builder == null)
            {
                throw new ArgumentNullException(nameof(builder));
            }
            return builder.StartWriteKeys<ulong>(recordKeys, blockOffsets, recordState, cacheMissCallback, recordCount);
        }
    }
}
