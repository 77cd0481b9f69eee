/*
 * Forwards every raw record read, key read and index query to the wrapped raw data reader, and
 * adds only the key size given at construction, which none of its own reads use. Disposing it
 * disposes the data reader, so an instance owns that reader from construction on. Callers build it
 * from a raw data reader and the volume manager's key size, then read records and keys by buffers
 * or query the block-to-record index.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.Dvm
{
    /// <summary>
    /// Raw (stored) reading of a DVM file version, with the key size of its repository's records.
    /// </summary>
    public sealed class DvmFileVersionRawReader : IFileVersionRawReader
    {
        /// <summary>
        /// Every member except KeySize delegates to this reader.
        /// </summary>
        private readonly IFileVersionRawDataReader _dataReader;

        public DvmFileVersionRawReader(IFileVersionRawDataReader dataReader, uint keySize)
        {
            _dataReader = dataReader;
            // The key size is stored as given, with no check against the data reader.
            KeySize = keySize;
        }

        public ulong MaxBlockOffset
        {
            get { return _dataReader.MaxBlockOffset; }
        }

        public uint KeySize { get; private set; }

        /// <summary>
        /// The task and its count come straight from the data reader, and the buffers and record
        /// count pass through unchanged.
        /// </summary>
        public Task<uint> StartReadRawRecords(IBuffer<byte> dataBuffer, IBuffer<ulong> recordIds, IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
        {
            return _dataReader.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, recordCount);
        }

        public Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount)
        {
            return _dataReader.StartReadKeys(recordsToRead, keys, recordCount);
        }

        public IBitmap GetAllocatedBlocks()
        {
            return _dataReader.GetAllocatedBlocks();
        }

        public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
        {
            return _dataReader.GetIndexEntries();
        }

        public IList<ulong> GetIndexEntries(ulong offset, uint count)
        {
            return _dataReader.GetIndexEntries(offset, count);
        }

        /// <summary>
        /// The record id comes back through the data reader's own out parameter.
        /// </summary>
        public void ReadIndexEntry(ulong blockOffset, out ulong recordId)
        {
            _dataReader.ReadIndexEntry(blockOffset, out recordId);
        }

        public void Dispose()
        {
            // The data reader is disposed together with this wrapper.
            _dataReader.Dispose();
        }
    }
}
