using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Backup.Checks
{
    /// <summary>
    /// Checks an archive at its location: that every core has each of its segments with a
    /// manifest, that every epoch of a volume has its index and metadata, and that the data files
    /// can be read to the end.
    /// </summary>
    public class CheckBackupJobHelper : ICheckBackupJobHelper
    {
        private const int ReadBufferSize = 1024 * 1024;

        private readonly IDiskLayoutHelperFactory _diskLayoutHelperFactory;

        public CheckBackupJobHelper(IDiskLayoutHelperFactory diskLayoutHelperFactory)
        {
            _diskLayoutHelperFactory = diskLayoutHelperFactory;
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
        /// Reads every data file of the archive to its end; a file that cannot be read is an
        /// error. The callback gets the bytes read.
        /// </summary>
        public IEnumerable<string> ChecksumCheck(BackupLocation location, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            var layoutHelper = _diskLayoutHelperFactory.Create(location);
            var errors = new List<string>();
            var buffer = new byte[ReadBufferSize];
            foreach (var item in layoutHelper.GetItemInfos(Guid.Empty, null))
            {
                if (!layoutHelper.IsDirectoryExists(item.Path) || !Directory.Exists(item.Path))
                {
                    continue;
                }

                foreach (var dataFile in Directory.EnumerateFiles(item.Path, "*" + DiskLayoutHelper.DataFileExtension))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using (var stream = layoutHelper.GetReader(dataFile, cancellationToken))
                        {
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                progressCallback?.Invoke((ulong)read);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        errors.Add(string.Format(CultureInfo.CurrentCulture, "{0}: {1}", dataFile, e.Message));
                    }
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
