/*
 * Disposable low-level reader over a snapshot. It reports key size, max block offset, the
 * allocated-block bitmap and index entries as ulong pairs. It also starts asynchronous reads of
 * raw records or keys into caller-supplied buffers, each limited by a record count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.O3E
{
	public interface IO3EVolumeSnapshotRawReader : IDisposable
	{
		uint KeySize { get; }

		/// <summary>
		/// This is a method rather than a property because, as the suppression's justification
		/// says, it may be expensive; the next two members carry the same reason.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
		ulong GetMaxBlockOffset();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
		IBitmap GetAllocatedBlocks();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This may be somewhat expensive")]
		IEnumerable<Tuple<ulong, ulong>> GetIndexEntries();

		Task<uint> StartReadRawRecords(
			IBuffer<byte> dataBuffer, 
			IBuffer<ulong> recordIds, 
			IBuffer<RecordMetadata> metadataBuffer, 
			uint recordCount);

		Task StartReadKeys(IBuffer<ulong> recordsToRead, IBuffer<byte> keys, uint recordCount);
	}
}
