/*
 * Internal view of a volume snapshot that adds its identifier, data file, registry, device, size
 * and state flags to IO3EVolumeSnapshot and ICustomMetadata. Callers keep the snapshot chain
 * through next, previous and synthetic-base links. They read or update writable, individual and
 * cumulative bitmaps and read or write the full and light volume image headers. Commit state,
 * specification updates and merging with the synthetic base are each driven through a dedicated
 * method.
 */
using System;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.O3E
{
	internal interface IO3EVolumeSnapshotInternal : IO3EVolumeSnapshot, ICustomMetadata
	{
		SnapshotIdentifier SnapshotIdentifier { get; }

		IO3EDataFile SnapshotDataFile { get; }

		IO3EVolumeSnapshotRegistryInternal VolumeSnapshotRegistry { get; }

		IO3EDeviceInternal Device { get; }

		ulong TotalSnapshotSize { get; }

		bool Incomplete { get; }

		bool Deleted { get; }

		void AddNextSnapshot(IO3EVolumeSnapshot snapshot);

		void RemoveNextSnapshot(string snapshotName);

		void RemoveNextSnapshot(IO3EVolumeSnapshot snapshot);

		void SetPreviousSnapshot(IO3EVolumeSnapshot snapshot);

		void SetPreviousSyntheticBase(IO3EVolumeSnapshot snapshot);

		IBitmap GetWritableBitmap();

		IBitmap GetIndividualBitmap();

		/// <summary>
		/// With the default true, the previous synthetic base's bitmap is asked for in the result;
		/// pass false to leave it out.
		/// </summary>
		IBitmap GetCumulativeBitmap(bool includePreviousSyntheticBaseBitmap = true);

		ulong GetIndividualMaxBlockOffset();

		ulong GetMaxBlockOffset();

		/// <summary>
		/// Declared new, this hides the inherited member of the same name, so calls through this
		/// interface get a VolumeImageHeader; the light header read below works the same way.
		/// </summary>
		new VolumeImageHeader ReadVolumeImageHeader();

		void WriteVolumeImageHeader(VolumeImageHeader volumeImageHeader);

		new VolumeImageHeaderLight ReadVolumeImageHeaderLight();

		void WriteVolumeImageHeaderLight(VolumeImageHeaderLight volumeImageHeaderLight);

		void UpdateIndividualBitmap(IBitmap bitmap);

		void MakeCompletedFromParentSnapshot(IO3EVolumeSnapshotInternal completeSnapshot);

		void UpdateWritableSize(ulong bytesWritten);

		void UpdateModifiedTimestamp();

		void UpdateWritableBitmap(IBitmap writableBitmap);

		IO3EVolumeSnapshotRawReaderExtended StartRawReading();

		void MarkCommitted();

		void MarkUncommitted();

		void ForceUpdateSpecification();

		void ForceResolvePreviousSyntheticBase();

		/// <summary>
		/// The progress callback receives a ulong and a string on each report.
		/// </summary>
		void MergeWithSyntheticBase(Action<ulong, string> progressCallback);
	}
}
