/*
 * Reads one file version's block-to-record index and the raw records behind it. Index questions go
 * to the index reader this object owns and disposes. Record data and keys are read asynchronously
 * from the repository's dedupe volume, and each volume result is disposed as soon as the task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
	public sealed class FileVersionRawDataReader : IFileVersionRawDataReader
	{
		private readonly IDvmRepositoryInternal _repository;
		private IFileVersionIndexReader _indexReader;

		public FileVersionRawDataReader(IDvmRepositoryInternal repository, IFileVersionIndexReader indexReader)
		{
			_repository = repository;
			_indexReader = indexReader;
		}

		public ulong MaxBlockOffset => _indexReader.MaxBlockOffset;

		public IBitmap GetAllocatedBlocks()
		{
			// The bitmap holds MaxBlockOffset + 1 bits so the highest offset fits. For example, a
			// max offset of 9 gives 10 bits, numbered 0 to 9, and only the blocks that have an
			// index entry are set.
			var allocated = new SparseBitmap(_indexReader.MaxBlockOffset + 1);

			_indexReader.ForEachIndexEntry((block, recordId) => allocated.SetAt(block, true));

			return allocated;
		}

		public Task<uint> StartReadRawRecords(Common.Containers.Contracts.Buffers.IBuffer<byte> dataBuffer, Common.Containers.Contracts.Buffers.IBuffer<ulong> recordIds, Common.Containers.Contracts.Buffers.IBuffer<RecordMetadata> metadataBuffer, uint recordCount)
		{
			// The continuation runs inline on the completing thread. It reads RawDataSize and then
			// disposes the volume result, so callers only get the size. If the volume task
			// faulted, reading Result rethrows its exception wrapped in an AggregateException.
			return _repository.Volume.StartReadRawRecords(dataBuffer, recordIds, metadataBuffer, 8192u, recordCount).ContinueWith(antecedent =>
			{
				var rawDataSize = antecedent.Result.RawDataSize;
				antecedent.Result.Dispose();
				return rawDataSize;
			}, TaskContinuationOptions.ExecuteSynchronously);
		}

		public Task StartReadKeys(Common.Containers.Contracts.Buffers.IBuffer<ulong> recordsToRead, Common.Containers.Contracts.Buffers.IBuffer<byte> keys, uint recordCount)
		{
			// The volume result is disposed right away, so the returned task only signals that the
			// keys were written into the caller's buffer.
			return _repository.Volume.StartReadKeys(recordsToRead, keys, recordCount).ContinueWith(antecedent => antecedent.Result.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
		}

		public void Dispose()
		{
			// The reader is nulled after disposal, so a second Dispose call does nothing.
			if (_indexReader != null)
			{
				_indexReader.Dispose();
				_indexReader = null;
			}
		}

		public IEnumerable<Tuple<ulong, ulong>> GetIndexEntries()
		{
			return _indexReader.GetIndexEntries();
		}

		public IList<ulong> GetIndexEntries(ulong offset, uint count)
		{
			// A temporary buffer of count entries is filled by the index reader. Its contents are
			// copied into a list before the using block disposes the buffer.
			using (var buffer = new AdHocBuffer<ulong>(new ulong[count]))
			{
				_indexReader.ReadIndexEntries(offset, count, buffer);
				return buffer.Block.ToList();
			}
		}

		public void ReadIndexEntry(ulong blockOffset, out ulong recordId)
		{
			recordId = _indexReader.ReadIndexEntry(blockOffset);
		}
	}
}
