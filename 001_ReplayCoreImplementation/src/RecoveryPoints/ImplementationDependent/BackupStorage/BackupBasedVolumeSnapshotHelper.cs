/*
 * Builds readers over the index and data files of a backup-based volume snapshot and the chain of
 * snapshots it depends on, and manages a per-volume temporary data and index file pair kept under
 * a configured mount map path. When previous writes are requested and both temporary files exist,
 * they come first: the temporary index reader maps to data-file position 0 and the temporary data
 * reader is the first one added. Index readers are paired with integer positions that follow the
 * order in which the data readers are added. The chain of snapshots is walked from the given
 * snapshot back to its orphan root.
 */
namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
    using Replay.Core.Implementation.Backup;
    using Replay.Core.Implementation.Backup.Reader;
    using Replay.Core.Implementation.BackupStorage;
    using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
    using Replay.Logging;

    public class BackupBasedVolumeSnapshotHelper : IBackupBasedVolumeSnapshotHelper
    {
        private const string TempDataFileName = "dataFile.bin";
        private const string TempIndexFileName = "indexFile.bin";
        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly IFileReaderFactory _fileReaderFactory;
        private readonly IIndexEntriesMapService _indexEntriesMapService;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Calls ReadConfiguration on every access, so a changed mount map path takes effect on the
        /// next call.
        /// </summary>
        private string TempDataRootPath
        {
            get
            {
                return _indexEntriesMapService.ReadConfiguration().MountMapPath;
            }
        }

        public BackupBasedVolumeSnapshotHelper(IDiskLayoutHelperFactory diskLayoutHelperFactory, IFileReaderFactory fileReaderFactory, IIndexEntriesMapService indexEntriesMapService)
        {
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _fileReaderFactory = fileReaderFactory;
            _indexEntriesMapService = indexEntriesMapService;
        }

        /// <summary>
        /// Returns the snapshots newest first, e.g. C whose parent is B whose parent is A (Orphan)
        /// gives [C, B, A]; the orphan is the last one included. Every snapshot before the orphan
        /// must have a BackupBasedVolumeSnapshot parent, or the cast yields null and the next
        /// status check throws.
        /// </summary>
        public static IList<BackupBasedVolumeSnapshot> GetSnapshotChain(BackupBasedVolumeSnapshot snapshot)
        {
            var result = new List<BackupBasedVolumeSnapshot>
            {
                snapshot
            };

            while (snapshot.Status != ImplementationDependentVolumeSnapshotStatus.Orphan)
            {
                snapshot = snapshot.ParentSnapshot as BackupBasedVolumeSnapshot;
                result.Add(snapshot);
            }

            return result;
        }

        /// <summary>
        /// Each reader is mapped to the position of its data file in first-appearance order, e.g.
        /// with temp data present and volume paths D1, D1, D2 the readers map to 0, 1, 1, 2.
        /// </summary>
        public IDictionary<IIndexFileReader<IndexEntry>, int> CreateIndexFileReaders(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, BackupLocationCollection backupLocations)
        {
            var dataFilePaths = new List<string>();
            var readersDictionary = new Dictionary<IIndexFileReader<IndexEntry>, int>();

            if (includePreviousWrites)
            {
                if (IsTempDataExists(snapshot))
                {
                    var indexReaderFilePath = GetTempIndexFilePath(snapshot);
                    // First() throws if the snapshot has no volume paths; the temporary index is
                    // read with the first volume path's backup version.
                    var temporaryReader = _fileReaderFactory.CreateIndexReader(indexReaderFilePath, snapshot.BackupInfo.VolumePaths.First().BackupVersion);
                    // Position 0 matches the temporary data path added next, which is the first
                    // entry in the list.
                    readersDictionary.Add(temporaryReader, 0);
                    dataFilePaths.Add(GetTempDataFilePath(snapshot));
                }
                else
                {
                    _logger.Debug("Cannot get previous writes on {0}!", GetTempDataRootPath(snapshot));
                }
            }

            var snapshots = GetSnapshotChain(snapshot);

            foreach (var currentSnapshot in snapshots)
            {
                foreach (var volumePathInfo in currentSnapshot.BackupInfo.VolumePaths)
                {
                    // Picks the first backup location whose path is a case-insensitive prefix of
                    // the data path; First throws if no location matches.
                    var diskHelper = _diskLayoutHelperFactory.Create(backupLocations.First(x => volumePathInfo.DataPath.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase)));
                    // A cloud layout needs the provider and container to open the index remotely;
                    // any other helper type reads it by path.
                    var storageDiskHelper = diskHelper as CloudDiskLayoutHelper;
                    IIndexFileReader<IndexEntry> reader;
                    if (storageDiskHelper == null)
                    {
                        reader = _fileReaderFactory.CreateIndexReader(volumePathInfo.IndexPath, volumePathInfo.BackupVersion);
                    }
                    else
                    {
                        reader = _fileReaderFactory.CreateIndexReader(volumePathInfo.IndexPath, storageDiskHelper.Provider, storageDiskHelper.ContainerName, volumePathInfo.BackupVersion, CancellationToken.None);
                    }

                    // List lookup is case-sensitive, so paths that differ only in case get
                    // separate positions even though location matching ignores case.
                    if (!dataFilePaths.Contains(volumePathInfo.DataPath))
                    {
                        dataFilePaths.Add(volumePathInfo.DataPath);
                    }

                    readersDictionary.Add(reader, dataFilePaths.IndexOf(volumePathInfo.DataPath));
                }
            }

            return readersDictionary;
        }

        /// <summary>
        /// Covers only this snapshot's own volume paths, with no parent chain and no temporary
        /// data, so positions start at 0.
        /// </summary>
        public IDictionary<IIndexFileReader<IndexEntry>, int> CreateVolumeSnapshotIndexFileReaders(BackupBasedVolumeSnapshot snapshot, BackupLocationCollection backupLocations)
        {
            var dataFilePaths = new List<string>();
            var readersDictionary = new Dictionary<IIndexFileReader<IndexEntry>, int>();

            foreach (var volumePathInfo in snapshot.BackupInfo.VolumePaths)
            {
                var diskHelper = _diskLayoutHelperFactory.Create(backupLocations.First(x => volumePathInfo.DataPath.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase)));
                var storageDiskHelper = diskHelper as CloudDiskLayoutHelper;
                IIndexFileReader<IndexEntry> reader;
                if (storageDiskHelper == null)
                {
                    reader = _fileReaderFactory.CreateIndexReader(volumePathInfo.IndexPath, volumePathInfo.BackupVersion);
                }
                else
                {
                    reader = _fileReaderFactory.CreateIndexReader(volumePathInfo.IndexPath, storageDiskHelper.Provider, storageDiskHelper.ContainerName, volumePathInfo.BackupVersion, CancellationToken.None);
                }

                if (!dataFilePaths.Contains(volumePathInfo.DataPath))
                {
                    dataFilePaths.Add(volumePathInfo.DataPath);
                }

                readersDictionary.Add(reader, dataFilePaths.IndexOf(volumePathInfo.DataPath));
            }

            return readersDictionary;
        }

        /// <summary>
        /// Returns one reader per distinct data path, keyed case-sensitively, so files shared by
        /// several volume paths or snapshots are opened once.
        /// </summary>
        public IList<IDataFileReader> CreateDataFileReaders(BackupBasedVolumeSnapshot snapshot, bool includePreviousWrites, BackupLocationCollection backupLocations)
        {
            var dataFilePaths = new Dictionary<string, IDataFileReader>();

            if (includePreviousWrites)
            {
                if (IsTempDataExists(snapshot))
                {
                    var dataReaderFilePath = GetTempDataFilePath(snapshot);
                    var temporaryReader = _fileReaderFactory.CreateDataReader(dataReaderFilePath);
                    dataFilePaths.Add(dataReaderFilePath, temporaryReader);
                }
                else
                {
                    _logger.Debug("Cannot get previous writes on {0}!", GetTempDataRootPath(snapshot));
                }
            }

            var snapshots = GetSnapshotChain(snapshot);

            foreach (var currentSnapshot in snapshots)
            {
                foreach (var volumePathInfo in currentSnapshot.BackupInfo.VolumePaths)
                {
                    // Skipping known paths means the first snapshot in the chain to mention a data
                    // file decides how its reader is created.
                    if (!dataFilePaths.ContainsKey(volumePathInfo.DataPath))
                    {
                        var diskHelper = _diskLayoutHelperFactory.Create(backupLocations.First(x => volumePathInfo.DataPath.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase)));
                        var storageDiskHelper = diskHelper as CloudDiskLayoutHelper;
                        IDataFileReader reader;
                        if (storageDiskHelper == null)
                        {
                            reader = _fileReaderFactory.CreateDataReader(volumePathInfo.DataPath);
                        }
                        else
                        {
                            reader = _fileReaderFactory.CreateDataReader(volumePathInfo.DataPath, storageDiskHelper.Provider, storageDiskHelper.ContainerName, CancellationToken.None, null);
                        }

                        dataFilePaths.Add(volumePathInfo.DataPath, reader);
                    }
                }
            }

            return dataFilePaths.Values.ToList();
        }

        public string GetTempDataFilePath(BackupBasedVolumeSnapshot snapshot)
        {
            return Path.Combine(GetTempDataRootPath(snapshot), TempDataFileName);
        }

        public string GetTempIndexFilePath(BackupBasedVolumeSnapshot snapshot)
        {
            return Path.Combine(GetTempDataRootPath(snapshot), TempIndexFileName);
        }

        public string GetTempDataRootPath(BackupBasedVolumeSnapshot snapshot)
        {
            // The folder name joins agent, driver volume and epoch with '#', e.g. "agent1", 5 and
            // 2 give "agent1#5#2", so each volume epoch gets its own temporary folder.
            return Path.Combine(TempDataRootPath, string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}", snapshot.VolumeSummary.AgentId, snapshot.VolumeSummary.DriverVolumeId, snapshot.VolumeSummary.EpochNumber));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        public void ClearAllTempData()
        {
            // Read once so the existence check, enumeration and deletions all use the same
            // configured path.
            var tempDataRootPath = TempDataRootPath;
            var diskHelper = _diskLayoutHelperFactory.Create(new LocalBackupLocation
            {
                Path = tempDataRootPath
            });
            if (diskHelper.IsDirectoryExists(tempDataRootPath))
            {
                // Only subdirectories are deleted; files lying directly in the root stay.
                foreach (string entriesMapDirectory in Directory.EnumerateDirectories(tempDataRootPath))
                {
                    try
                    {
                        diskHelper.DeleteDirectory(entriesMapDirectory);
                    }
                    catch (Exception exception)
                    {
                        // Each failure is logged and skipped so one directory that cannot be
                        // deleted does not stop the rest.
                        _logger.DebugException(exception, "Cannot delete temp index entries maps directory");
                    }
                }
            }
        }

        /// <summary>
        /// Both files must exist; if either is missing, callers log and carry on without previous
        /// writes.
        /// </summary>
        public bool IsTempDataExists(BackupBasedVolumeSnapshot snapshot)
        {
            return File.Exists(GetTempDataFilePath(snapshot))
                   && File.Exists(GetTempIndexFilePath(snapshot));
        }
    }
}
