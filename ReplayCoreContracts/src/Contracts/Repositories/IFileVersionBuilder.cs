/*
 * Builds a file version by writing either raw block bytes or existing record ids at block offsets,
 * then committing it through the base interface's Commit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Builds a version from the volume's data blocks.
    /// </summary>
    public interface IFileVersionBuilder : IFileVersionBuilderBase
    {
        Task StartWrite(IBuffer<byte> data, ulong blockOffset, uint blockLength);

        /// <summary>
        /// Takes record ids instead of bytes; its block length is a ulong, unlike the uint length
        /// of StartWrite.
        /// </summary>
        Task StartWriteRecordIds(IBuffer<ulong> recordIds, ulong blockOffset, ulong blockLength);
    }
}
