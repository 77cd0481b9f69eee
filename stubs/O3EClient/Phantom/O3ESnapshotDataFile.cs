// Stand-in for the (Phantom) O3E storage server client library's snapshot data file: its bytes are kept in this
// process's memory through the stand-in O3EDataFile (keyed by the file's full path), and its storage server id (scid)
// and its linkage to the parent, child and base snapshot files are kept in memory too, instead of on a storage server.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Implementation.Internal;

namespace Replay.Common.O3E.Phantom.Implementation
{
    /// <summary>
    /// All byte access goes to one wrapped O3EDataFile created as a full data snapshot, while scids
    /// and linkages live in static dictionaries keyed by full path, so two instances for the same
    /// path share them. When neither the given snapshot file nor the open info has a nonzero scid,
    /// the constructor keeps the path's existing scid or draws the next value from a process-wide
    /// counter that starts at 1. Rename moves the content, scid and linkage to the new path, and
    /// Delete drops all three. GetLinkage hands out a copy, so changing it leaves the stored links
    /// untouched. StartReading(priority) and StartWritingSpecialSnapshot drop the priority.
    /// </summary>
    public class O3ESnapshotDataFile : IO3ESnapshotDataFileInternal, IO3EDataFile
    {
        private static readonly ConcurrentDictionary<string, O3ELinkageInfo> _linkages = new ConcurrentDictionary<string, O3ELinkageInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, ulong> _scids = new ConcurrentDictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
        private static long _lastScid;

        private readonly O3EDataFile _dataFile;
        private readonly object _openInfoLock = new object();
        private O3ESnapshotFileOpenInfo _openInfo;

        public O3ESnapshotDataFile(IO3EFileDescription fileDescription, O3ELowLevelConfiguration lowLevelConfiguration)
            : this(fileDescription, null, null, lowLevelConfiguration)
        {
        }

        public O3ESnapshotDataFile(IO3EFileDescription fileDescription, O3ESnapshotFileOpenInfo openInfo, O3ELowLevelConfiguration lowLevelConfiguration)
            : this(fileDescription, null, openInfo, lowLevelConfiguration)
        {
        }

        public O3ESnapshotDataFile(IO3EFileDescription fileDescription, IO3ESnapshotDataFile snapshotFile, O3ESnapshotFileOpenInfo openInfo, O3ELowLevelConfiguration lowLevelConfiguration)
        {
            _dataFile = new O3EDataFile(fileDescription, O3EContentType.FullDataSnapshot, lowLevelConfiguration);
            _openInfo = openInfo;
            var internalFile = snapshotFile as IO3ESnapshotDataFileInternal;
            ParentDirectory = internalFile == null ? null : internalFile.ParentDirectory;
            // A file that already has a scid keeps it; a new one gets the next free scid.
            var scid = snapshotFile != null && snapshotFile.Scid != 0 ? snapshotFile.Scid : (openInfo != null && openInfo.Scid != 0 ? openInfo.Scid : 0);
            _scids.AddOrUpdate(FullPath, p => scid != 0 ? scid : (ulong)Interlocked.Increment(ref _lastScid), (p, v) => scid != 0 ? scid : v);
        }

        public string FullPath
        {
            get { return _dataFile.FullPath; }
        }

        public O3EContentType ContentType
        {
            get { return _dataFile.ContentType; }
        }

        public ulong DataSize
        {
            get { return _dataFile.DataSize; }
        }

        public ulong Scid
        {
            get { return _scids.GetOrAdd(FullPath, p => (ulong)Interlocked.Increment(ref _lastScid)); }
        }

        public ulong DataFileScid
        {
            get { return Scid; }
        }

        public IO3EDirectory ParentDirectory { get; private set; }

        public O3ESnapshotFileOpenInfo OpenInfo
        {
            get
            {
                lock (_openInfoLock)
                {
                    return _openInfo;
                }
            }
        }

        public void UpdateOpenInfo(Func<O3ESnapshotFileOpenInfo, O3ESnapshotFileOpenInfo> update)
        {
            lock (_openInfoLock)
            {
                _openInfo = update(_openInfo);
            }
        }

        public void Rename(string newFullPath)
        {
            var oldPath = FullPath;
            _dataFile.Rename(newFullPath);
            ulong scid;
            if (_scids.TryRemove(oldPath, out scid))
            {
                _scids[newFullPath] = scid;
            }
            O3ELinkageInfo linkage;
            if (_linkages.TryRemove(oldPath, out linkage))
            {
                _linkages[newFullPath] = linkage;
            }
        }

        public void Delete()
        {
            ulong scid;
            O3ELinkageInfo linkage;
            _scids.TryRemove(FullPath, out scid);
            _linkages.TryRemove(FullPath, out linkage);
            _dataFile.Delete();
        }

        public IO3EDataFileReader StartReading()
        {
            return _dataFile.StartReading();
        }

        public IO3EDataFileWriter StartWriting()
        {
            return _dataFile.StartWriting();
        }

        public IO3EDataFileStashedReader StartReadingStashed(ReadPriority priority)
        {
            return _dataFile.StartReadingStashed(priority);
        }

        public IO3EDataFileStashedReaderWriter StartWritingStashed()
        {
            return _dataFile.StartWritingStashed();
        }

        public IO3EDataFileReader StartReading(ReadPriority priority)
        {
            return _dataFile.StartReading();
        }

        public void Dispose()
        {
        }

        public IO3EDataFileReader StartReadingSpecialSnapshot(ReadPriority priority)
        {
            return _dataFile.StartReadingStashed(priority);
        }

        public IO3EDataFileWriter StartWritingSpecialSnapshot(ReadPriority priority)
        {
            return _dataFile.StartWriting();
        }

        public O3ELinkageInfo GetLinkage()
        {
            var linkage = _linkages.GetOrAdd(FullPath, p => new O3ELinkageInfo());
            return new O3ELinkageInfo { ParentScid = linkage.ParentScid, ChildScid = linkage.ChildScid, BaseScid = linkage.BaseScid };
        }

        public void SetLinkage(ulong parentScid, ulong childScid, ulong baseScid)
        {
            // 0 leaves a link as it is.
            _linkages.AddOrUpdate(FullPath,
                p => new O3ELinkageInfo { ParentScid = parentScid, ChildScid = childScid, BaseScid = baseScid },
                (p, linkage) => new O3ELinkageInfo
                {
                    ParentScid = parentScid != 0 ? parentScid : linkage.ParentScid,
                    ChildScid = childScid != 0 ? childScid : linkage.ChildScid,
                    BaseScid = baseScid != 0 ? baseScid : linkage.BaseScid
                });
        }
    }
}
