/*
 * Runs the search over one volume image without mounting it as a folder. NtfsMftScanner reads the
 * image through a read-only mount, using Read for each range, and lists every file of the volume
 * up front. SearchTask then walks that list, waiting while paused and stopping on cancellation. It
 * keeps files whose folder is among the requested locations and whose name matches a mask, and
 * hands each match to the request's callback. A false answer from that callback ends the walk
 * early. Because TotalWork is 1, progress goes from nothing to all at the end.
 */
namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Replay.Common.Containers.Implementation.Buffers;
    using Replay.Common.Implementation.PathExtensions;
    using Replay.Common.Implementation.Utilities;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.FileSearch;
    using Replay.Core.Contracts.FileSearch.Jobs;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using Replay.Reporting.Contracts;

    /// <summary>
    /// Searches for files in an NTFS volume image without mounting it: the image is read through a read-only mount of
    /// the Core and the files are listed from the master file table of the volume.
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.DirectVolumeFileSearch, IsCancelable = true, JobProgressUnitName = "none")]
    public class DirectVolumeFileSearchJob : ChildBackgroundJob, IDirectVolumeFileSearchJob
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The size of the blocks a volume image is read by.
        /// </summary>
        private const int BlockSize = 8192;

        /// <summary>
        /// Counts every file listed, matching or not, while _matchesCount counts only those passed
        /// to OnMatch.
        /// </summary>
        private uint _filesVisited;
        private uint _matchesCount;

        public DirectVolumeFileSearchJob(DirectVolumeFileSearchJobRequest request)
            : base(request)
        {
        }

        public new DirectVolumeFileSearchJobRequest Request
        {
            get { return (DirectVolumeFileSearchJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return SearchTask; }
        }

        protected override void InitializeJobInternal()
        {
            // No locations give an empty string, which shows as all locations in the summary.
            var concatenatedLocations = string.Join(", ", Request.Locations);
            var locationsDescription = string.IsNullOrEmpty(concatenatedLocations)
                ? FileSearchLocalization.AllLocations
                : concatenatedLocations;

            Summary = SafeFormatter.Format(
                FileSearchLocalization.Culture,
                FileSearchLocalization.MountedVolumeFileSearchJobSummary,
                Request.VolumeImage.DisplayName,
                Request.VolumeImage.VolumeDisplayName,
                locationsDescription,
                string.Join(", ", Request.FileMasks));

            Phase = FileSearchLocalization.JobPhaseWaitingToStart;
            TotalWork = 1;
        }

        private void SearchTask()
        {
            // A search deleted before this child starts is skipped without opening the image.
            if (Request.IsInterrupting != null && Request.IsInterrupting())
            {
                return;
            }

            Status = JobStatus.Running;
            Phase = FileSearchLocalization.JobPhaseStarting;

            // The masks are turned into regular expressions once here rather than for each file.
            var masks = Request.FileMasks.Select(FileMask.ToRegex).ToList();
            // A null location counts as the root of the volume.
            var locations = Request.Locations.Select(x => x ?? string.Empty).ToList();

            using (var mount = Request.VolumeImage.MountReadOnly(false))
            {
                // The scanner asks for any offset and length, and Read turns each ask into
                // whole-block reads of the mount.
                var scanner = new NtfsMftScanner((offset, length) => Read(mount, offset, length));
                // Every record is parsed before the first file is checked, so matches only start
                // once the whole table has been read.
                var files = scanner.ScanFiles(CancellationToken);

                foreach (var file in files)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    if (Request.Proceed != null)
                    {
                        // Waits while the search is paused.
                        WaitHandle.WaitAny(new[] { Request.Proceed, CancellationToken.WaitHandle });
                        CancellationToken.ThrowIfCancellationRequested();
                    }

                    _filesVisited++;
                    if (!IsInLocations(file.Path, locations) || !IsMatching(file.Path, masks))
                    {
                        continue;
                    }

                    _matchesCount++;
                    // A false answer means the search was deleted, so the remaining files are
                    // skipped and the job ends without an error.
                    if (!OnMatch(file))
                    {
                        break;
                    }

                    if (Request.CurrentPhaseNotifier != null)
                    {
                        // Progress is reported only after a match. No directory count is known
                        // here, so zero is sent with the volume's name as the current directory.
                        Request.CurrentPhaseNotifier(0, _filesVisited, Request.VolumeImage.VolumeDisplayName);
                    }
                }
            }

            // Progress is set to TotalWork even when the walk ended early.
            Progress = TotalWork;
            Phase = FileSearchLocalization.JobPhaseDone;
            _logger.Debug("Done: {0} files visited, found {1} matches", _filesVisited, _matchesCount);
        }

        private bool OnMatch(NtfsFileEntry file)
        {
            if (Request.FileMatchCallback == null)
            {
                return true;
            }

            var foundFile = new FoundFileInfoInternal
            {
                FileName = file.Path,
                Id = Guid.NewGuid(),
                LastWriteTime = file.LastWriteTimeUtc,
                Length = file.Length,
                VolumeImageId = Request.VolumeImage.Id,
                AgentVolumeName = Request.VolumeImage.VolumeDisplayName,
                RecoveryPointTimestamp = Request.VolumeImage.UtcCreatedTimestamp
            };

            return Request.FileMatchCallback(foundFile);
        }

        /// <summary>
        /// A file is within a location when it lies in the folder itself, or anywhere below it when subfolders are
        /// included; an empty location is the root of the volume.
        /// </summary>
        private bool IsInLocations(string path, IList<string> locations)
        {
            // With no locations the whole volume is searched.
            if (!locations.Any())
            {
                locations = new List<string> { string.Empty };
            }

            var directory = GetDirectory(path);
            foreach (var location in locations)
            {
                // Trailing separators are dropped, so "Users\" and "Users" behave alike.
                var folder = location.TrimEnd('\\', '/');
                if (Request.IsIncludingSubdirectories)
                {
                    // An empty folder takes every file. Otherwise the directory must equal the
                    // folder or start with the folder passed through AppendDirPathSeparator, so
                    // "Users" takes both "Users" and "Users\Docs".
                    if (folder.Length == 0 || string.Equals(directory, folder, StringComparison.OrdinalIgnoreCase) || directory.StartsWith(folder.AppendDirPathSeparator(), StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (string.Equals(directory, folder, StringComparison.OrdinalIgnoreCase))
                {
                    // Without subdirectories only the folder itself counts: "Users\a.txt" is in
                    // "Users", but "Users\Docs\a.txt" is not.
                    return true;
                }
            }

            return false;
        }

        private static bool IsMatching(string path, IList<Regex> masks)
        {
            // Masks are tested against the file name alone, and a path with no backslash is its
            // own name.
            var name = path.Substring(path.LastIndexOf('\\') + 1);
            // With no masks every file matches.
            return !masks.Any() || masks.Any(x => x.IsMatch(name));
        }

        private static string GetDirectory(string path)
        {
            var index = path.LastIndexOf('\\');
            // A file at the root gets the empty directory, which equals the empty location.
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        /// <summary>
        /// The mount reads whole blocks from a block boundary, so the blocks that hold the bytes asked for are read and
        /// the bytes are taken out of them.
        /// </summary>
        private static byte[] Read(IVolumeImageReadOnlyMount mount, long offset, int length)
        {
            // For example, offset 10000 and length 1024 give a start of 8192. One block of 8192
            // bytes is read, and the result is taken from byte 1808 of it.
            var start = offset - (offset % BlockSize);
            // Rounds the span from start to offset plus length up to whole blocks.
            var blocks = new byte[(offset - start + length + BlockSize - 1) / BlockSize * BlockSize];
            var position = 0;
            // ChunkIop splits the span into offset and length pairs. Each pair is read
            // synchronously and appended in order at position.
            foreach (var chunk in mount.ChunkIop((ulong)start, (uint)blocks.Length))
            {
                var data = new byte[chunk.Item2];
                using (var buffer = new AdHocBuffer<byte>(data))
                {
                    mount.StartRead(buffer, chunk.Item1, chunk.Item2).Wait();
                }

                Buffer.BlockCopy(data, 0, blocks, position, (int)chunk.Item2);
                position += (int)chunk.Item2;
            }

            var result = new byte[length];
            Buffer.BlockCopy(blocks, (int)(offset - start), result, 0, length);
            return result;
        }
    }
}
