/*
 * Declares the raw writer. It writes records as stored, each with its block offset and metadata,
 * or writes only their keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionRawDataWriter : IFileVersionDataWriterBase
    {
        Task StartWrite(IBuffer<byte> data, IBuffer<ulong> blockOffsets, IBuffer<RecordMetadata> meta, uint recordCount);

        /// <summary>
        /// Key writes carry per-record state of type T beside each key. The callback receives a
        /// ulong, that state and an int.
        /// </summary>
        Task StartWriteKeys<T>(IBuffer<byte> recordKeys, IBuffer<ulong> blockOffsets, IBuffer<T> recordState, Action<ulong, T, int> cacheMissCallback, uint recordCount) where T : struct;

        void Flush();
    }
}
