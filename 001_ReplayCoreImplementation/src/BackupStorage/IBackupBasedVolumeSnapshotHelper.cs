/*
 * Opens readers over a backup-based volume snapshot's index and data files across the given backup
 * locations, and manages that snapshot's temporary data paths.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;

namespace Replay.Core.Implementation.BackupStorage
{
	public interface IBackupBasedVolumeSnapshotHelper
	{
		/// <summary>
		/// The dictionary pairs each index file reader with an int. includePreviousWrites is shared
		/// with CreateDataFileReaders, so index and data readers can be built over the same set of
		/// writes.
		/// </summary>
		IDictionary<IIndexFileReader<IndexEntry>, int> CreateIndexFileReaders(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, BackupLocationCollection backupLocations);
		IDictionary<IIndexFileReader<IndexEntry>, int> CreateVolumeSnapshotIndexFileReaders(BackupBasedVolumeSnapshot snapshot, BackupLocationCollection backupLocations);
		IList<IDataFileReader> CreateDataFileReaders(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, BackupLocationCollection backupLocations);

		string GetTempDataFilePath(BackupBasedVolumeSnapshot snapshot);
		string GetTempIndexFilePath(BackupBasedVolumeSnapshot snapshot);
		string GetTempDataRootPath(BackupBasedVolumeSnapshot snapshot);
		/// <summary>
		/// Unlike the other temp-data members, this one takes no snapshot.
		/// </summary>
		void ClearAllTempData();
		bool IsTempDataExists(BackupBasedVolumeSnapshot snapshot);
	}
}
