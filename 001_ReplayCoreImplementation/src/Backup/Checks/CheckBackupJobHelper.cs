using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Implementation.Backup.Reader;
using Replay.Core.Implementation.Backup.Writer;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Backup.Checks
{
    /// <summary>
    /// Checks an archive at its location: that every core has each of its segments with a
    /// manifest, that every epoch of a volume has its index and metadata, and that each record of
    /// the data files has the checksum its index entry keeps.
    /// </summary>
    public class CheckBackupJobHelper : ICheckBackupJobHelper
    {
        private static readonly Crc16 Crc = new Crc16();

        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;
        private readonly IFileReaderFactory _fileReaderFactory;

        public CheckBackupJobHelper(IDiskLayoutHelperFactory diskLayoutHelperFactory, IFileReaderFactory fileReaderFactory)
        {
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
            _fileReaderFactory = fileReaderFactory;
        }

        public IEnumerable<string> CheckBackup(BackupLocation location, CheckBackupTargets checkBackupTargets, CancellationToken cancellationToken, Action progressCallback = null)
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            var errors = new List<string>();
            var segments = layoutHelper.Segments.ToList();
            if (!segments.Any())
            {
                errors.Add(BackupLocalization.ThereAreNoSegments);
                return errors;
            }

            // The segments of each core must run without a gap and each hold the core's manifest.
            foreach (var core in segments.SelectMany(s => s.Children.Value.Select(c => new { segment = s, core = c })).GroupBy(x => x.core.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var numbers = core.Select(x => x.segment.Number).OrderBy(n => n).ToList();
                for (uint expected = numbers.First(); expected <= numbers.Last(); expected++)
                {
                    if (!numbers.Contains(expected))
                    {
                        errors.Add(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotFindSegment, layoutHelper.GetSegmentPath(expected)));
                    }
                }

                foreach (var x in core)
                {
                    if (!layoutHelper.IsFileExists(BackupHelper.GetManifestPath(layoutHelper, x.segment.Number, core.Key)))
                    {
                        errors.Add(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotGetBackupManifestWithError, x.segment.Path));
                    }
                }

                progressCallback?.Invoke();
            }

            if (checkBackupTargets == CheckBackupTargets.SegmentIndex)
            {
                return errors;
            }

            foreach (var item in layoutHelper.GetItemInfos(Guid.Empty, null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!layoutHelper.IsFileExists(Path.Combine(item.Path, DiskLayoutHelper.EpochIndexFileName)))
                {
                    errors.Add(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotFindEpochIndexFile, item.EpochNumber, item.TevoGuid));
                }

                if (!layoutHelper.IsFileExists(Path.Combine(item.Path, DiskLayoutHelper.EpochMetadataFileName)))
                {
                    errors.Add(SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CouldNotFindEpochMetadataFile, item.EpochNumber, location.Path));
                }

                progressCallback?.Invoke();
            }

            return errors;
        }

        /// <summary>
        /// Reads each record of the archive through the index of its epoch and compares the CRC-16
        /// of its bytes with the one its index entry keeps; a record that differs, or a data file
        /// that is missing or cannot be read, is an error. The callback gets the bytes read.
        /// </summary>
        public IEnumerable<string> ChecksumCheck(BackupLocation location, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            var errors = new List<string>();
            var buffer = new byte[BackupSegmentWriter.BlockSize];
            foreach (var item in layoutHelper.GetItemInfos(Guid.Empty, null))
            {
                var indexPath = Path.Combine(item.Path, DiskLayoutHelper.EpochIndexFileName);
                var dataPath = Path.Combine(item.Path, item.EpochNumber.ToString(CultureInfo.InvariantCulture) + DiskLayoutHelper.DataFileExtension);
                if (!layoutHelper.IsFileExists(indexPath))
                {
                    // CheckBackup tells of the missing index.
                    continue;
                }

                if (!layoutHelper.IsFileExists(dataPath))
                {
                    errors.Add(BackupLocalization.CouldNotFindDataFile + dataPath);
                    continue;
                }

                try
                {
                    // The index reader reads the entries of every version alike, so no manifest is read for the version.
                    using (var index = BackupSegmentReader.OpenIndex(_fileReaderFactory, layoutHelper, indexPath, BackupVersion.One, cancellationToken))
                    using (var data = BackupSegmentReader.OpenData(_fileReaderFactory, layoutHelper, dataPath, cancellationToken))
                    {
                        for (var entry = index.ReadNextEntry(); entry != null; entry = index.ReadNextEntry())
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            uint size;
                            BackupSegmentReader.ReadRecord(data, entry.FileLocation, buffer, 0, out size);
                            progressCallback?.Invoke(size);
                            if (Crc.ComputeChecksum(new ArraySegment<byte>(buffer, 0, (int)size)) != entry.FileLocation.Crc)
                            {
                                errors.Add(string.Format(CultureInfo.CurrentCulture, "{0}: {1}",
                                    SafeFormatter.Format(BackupLocalization.Culture, BackupLocalization.CorruptedSegmentExceptionData, indexPath, dataPath), BackupLocalization.RecordChecksumExceptionMessage));
                                break;
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    errors.Add(string.Format(CultureInfo.CurrentCulture, "{0}: {1}", dataPath, e.Message));
                }
            }

            return errors;
        }

        public string GetErrorMessage(IEnumerable<string> folderErrors)
        {
            return string.Join(Environment.NewLine, folderErrors ?? Enumerable.Empty<string>());
        }

        public int GetVolumeImagesCount(BackupLocation location)
        {
            return _diskLayoutHelperFactory.Create(location).GetItemInfos(Guid.Empty, null).Count();
        }
    }
}
