/*
 * Turns an archive location into paths and reads its folder tree back into items. The path
 * builders join the root, a segment number, the core, machine and volume GUIDs and an epoch
 * number. Segments and GetItemInfos walk the tree back, keeping at each level only folders whose
 * names parse as a number or a GUID. The file system is touched only inside virtual methods, so
 * the cleanup and reading logic runs on whatever storage a derived helper maps those methods to.
 * Writers create missing parent folders before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Backup;
using Replay.Logging;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// The layout of an archive in a local or network folder:
    /// root\segment number\core id\machine id\volume id\epoch number, with the encryption keys of
    /// a core under root\segment number\core id\keys. Derived helpers give the same layout on
    /// other storage by overriding the file operations.
    /// </summary>
    public class DiskLayoutHelper : IDiskLayoutHelper
    {
        public const string KeysFolderName = "keys";
        public const string VolumeImageInfoFileName = "volumeimage.info";
        public const string TempFolderName = "temp";
        public const string EpochIndexFileName = "epoch.index";
        public const string EpochMetadataFileName = "epoch.metadata";
        public const string DataFileExtension = ".data";

        /// <summary>
        /// Marks an epoch folder that holds only a part of the image (it goes on in a later segment).
        /// </summary>
        public const string EpochIncompleteFileName = "epoch.incomplete";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly string _rootPath;

        public DiskLayoutHelper(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException(BackupLocalization.NotSpecifiedPathExceptionMessage);
            }

            _rootPath = path;

            // The first folder of the root that does not exist yet is what this helper creates,
            // and what a failed archive removes again.
            CreatedDirectory = GetRootOfNotExistingPartOfRootPath(_rootPath);
        }

        /// <summary>
        /// Null when the root already existed when the helper was made.
        /// </summary>
        public string CreatedDirectory { get; private set; }

        public string RootPath => _rootPath;

        /// <summary>
        /// The segments of the archive in number order. A folder whose name is not a number is
        /// not a segment.
        /// </summary>
        public IEnumerable<BackupLayoutItem> Segments
        {
            get
            {
                if (!IsDirectoryExists(_rootPath))
                {
                    return Enumerable.Empty<BackupLayoutItem>();
                }

                // Each segment item is given a function that reads its core folders, three GUID
                // levels down to the numbered epoch folders. A root folder such as "temp" fails
                // ParseNumber and is left out. Segments are ordered by number, so segment 10 comes
                // after segment 2 rather than before it, as it would in name order.
                return EnumerateDirectories(_rootPath)
                    .Select(path => new { path, number = ParseNumber(GetName(path)) })
                    .Where(x => x.number.HasValue)
                    .OrderBy(x => x.number.Value)
                    .Select(x => new BackupLayoutItem(x.path, Guid.Empty, x.number.Value, () => ReadGuidChildren(x.path, 3)))
                    .ToList();
            }
        }

        public IEnumerable<BackupItemInfo> GetItemInfos(Guid coreId, IEnumerable<Guid> agentIds)
        {
            // A null or empty machine list selects every machine, and Guid.Empty as the core id
            // selects every core.
            var agents = agentIds == null ? null : new HashSet<Guid>(agentIds);
            foreach (var segment in Segments)
            {
                foreach (var core in segment.Children.Value.Where(c => coreId == Guid.Empty || c.Id == coreId))
                {
                    foreach (var agent in core.Children.Value.Where(a => agents == null || agents.Count == 0 || agents.Contains(a.Id)))
                    {
                        foreach (var volume in agent.Children.Value)
                        {
                            foreach (var epoch in volume.Children.Value)
                            {
                                yield return new BackupItemInfo
                                {
                                    SegmentNumber = segment.Number,
                                    CoreId = core.Id,
                                    AgentId = agent.Id,
                                    TevoGuid = volume.Id,
                                    EpochNumber = epoch.Number,
                                    Path = epoch.Path,
                                    IsIncomplete = IsFileExists(Combine(epoch.Path, EpochIncompleteFileName))
                                };
                            }
                        }
                    }
                }
            }
        }

        public IEnumerable<string> GetEncryptionKeyIds(uint segmentNumber, Guid coreId)
        {
            // Each file name in the keys folder is taken as a key id, the same name
            // GetCoreInfoKeysPath turns back into that file's path. A missing keys folder gives no
            // keys rather than an error.
            var keysPath = Combine(GetSegmentPath(segmentNumber), ToName(coreId), KeysFolderName);
            return IsDirectoryExists(keysPath)
                ? EnumerateFiles(keysPath).Select(GetName).ToList()
                : new List<string>();
        }

        public string GetCoreInfoKeysPath(uint segmentNumber, Guid coreId, string keyId)
        {
            return Combine(GetSegmentPath(segmentNumber), ToName(coreId), KeysFolderName, keyId);
        }

        public string GetSegmentPath(uint segmentNumber)
        {
            // InvariantCulture keeps the folder name as plain digits, the form ParseNumber accepts
            // when the tree is read back.
            return Combine(_rootPath, segmentNumber.ToString(CultureInfo.InvariantCulture));
        }

        public string GetAgentEpochPath(uint segmentNumber, Guid coreId, Guid agentId, Guid volumeId, uint epochNumber)
        {
            // For example, segment 3 and epoch 12 give root\3\core\machine\volume\12, with each
            // GUID written in the "D" form.
            return Combine(GetSegmentPath(segmentNumber), ToName(coreId), ToName(agentId), ToName(volumeId), epochNumber.ToString(CultureInfo.InvariantCulture));
        }

        public string GetAgentEpochVolumeImageInfoPath(uint segmentNumber, Guid coreId, Guid agentId, Guid volumeId, uint epochNumber)
        {
            return Combine(GetAgentEpochPath(segmentNumber, coreId, agentId, volumeId, epochNumber), VolumeImageInfoFileName);
        }

        public string GetAgentVolumeMountIndexTempDirectory(Guid jobId)
        {
            // The temp folder sits beside the segment folders; Segments skips it because its name
            // is not a number.
            return Combine(_rootPath, TempFolderName, ToName(jobId));
        }

        /// <summary>
        /// Deletes the epochs of the machines that an interrupted archive left without their
        /// volume image info, which is written last.
        /// </summary>
        public void DeleteCorruptedData(Guid coreId, IEnumerable<Guid> agentIds)
        {
            // The items are listed in full before anything is deleted, because GetItemInfos yields
            // lazily from the same folders that are being removed.
            foreach (var item in GetItemInfos(coreId, agentIds).ToList())
            {
                // An epoch folder without its volume image info is deleted as a whole, whatever
                // other files it holds.
                if (!IsFileExists(Combine(item.Path, VolumeImageInfoFileName)))
                {
                    Logger.Warn("Deleting the incomplete epoch {0} of volume '{1}' of machine '{2}' at '{3}'", item.EpochNumber, item.TevoGuid, item.AgentId, item.Path);
                    DeleteDirectory(item.Path);
                }
            }
        }

        /// <summary>
        /// Deletes what the core wrote to the given segments; a segment left empty is deleted too.
        /// </summary>
        public void DeleteSegments(Guid coreId, IEnumerable<uint> segmentNumbers)
        {
            // A null list deletes nothing.
            foreach (var number in segmentNumbers ?? Enumerable.Empty<uint>())
            {
                var segmentPath = GetSegmentPath(number);
                var corePath = Combine(segmentPath, ToName(coreId));
                if (IsDirectoryExists(corePath))
                {
                    DeleteDirectory(corePath);
                }

                // The segment folder is removed only when nothing at all is left in it, so data of
                // other cores in the same segment keeps it in place.
                if (IsDirectoryExists(segmentPath) && !EnumerateDirectories(segmentPath).Any() && !EnumerateFiles(segmentPath).Any())
                {
                    DeleteDirectory(segmentPath);
                }
            }
        }

        public bool IsDirectory(string path)
        {
            // Directory.Exists is false for a path that names a file, so this is false for files
            // too.
            return IsDirectoryExists(path);
        }

        public virtual bool IsDirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public virtual bool IsFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public virtual void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public virtual void DeleteDirectory(string path)
        {
            // A missing folder is not an error; otherwise the whole tree below the path is
            // removed.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        public virtual long GetDirectorySize(string directoryPath)
        {
            // Adds up the files at every depth below the folder; a missing folder counts as 0
            // bytes.
            return Directory.Exists(directoryPath)
                ? new DirectoryInfo(directoryPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }

        public virtual long GetFileSize(string fileName)
        {
            // FileInfo.Length throws FileNotFoundException when the file is missing; there is no 0
            // fallback here.
            return new FileInfo(fileName).Length;
        }

        public virtual T ReadObject<T>(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public virtual void WriteObject<T>(T item, string filePath, CancellationToken cancellationToken)
        {
            // Cancellation is checked only before starting; once writing begins, it runs to the
            // end.
            cancellationToken.ThrowIfCancellationRequested();
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                CreateDirectory(directory);
            }

            // Written beside and then moved over, so a reader never sees half an object.
            var tempPath = filePath + ".tmp";
            using (var stream = File.Create(tempPath))
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, item);
            }

            // File.Move does not overwrite an existing target, so the old file is deleted first.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            File.Move(tempPath, filePath);
        }

        public virtual Stream GetReader(string filePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // FileShare.Read lets other readers open the same file at the same time.
            return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public virtual Stream GetWriter(string filePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                CreateDirectory(directory);
            }

            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // out while it is written.
            return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public virtual void CopyFile(string sourcePath, string targetPath)
        {
            // An existing target file is overwritten.
            File.Copy(sourcePath, targetPath, true);
        }

        protected virtual IEnumerable<string> EnumerateFiles(string path)
        {
            // The names are collected into a list at once, so the result does not change if the
            // caller deletes entries while going over it.
            return Directory.EnumerateFiles(path).ToList();
        }

        protected virtual IEnumerable<string> EnumerateDirectories(string path)
        {
            return Directory.EnumerateDirectories(path).ToList();
        }

        /// <summary>
        /// The topmost folder of rootPath that does not exist yet; null when rootPath exists.
        /// </summary>
        protected virtual string GetRootOfNotExistingPartOfRootPath(string rootPath)
        {
            string result = null;
            // Example: for root C:\a\b\c\ where only C:\a exists, the trailing separator is
            // trimmed, C:\a\b\c and then C:\a\b are found missing, C:\a exists, so C:\a\b is
            // returned. Path.GetDirectoryName gives null at a drive root, which also ends the
            // loop.
            var path = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            while (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                result = path;
                path = Path.GetDirectoryName(path);
            }

            return result;
        }

        protected virtual void DeleteFile(string filePath)
        {
            File.Delete(filePath);
        }

        /// <summary>
        /// Reads levelsBelow GUID-named levels downward. Starting at 3 from a segment gives cores,
        /// then machines, then volumes, and at level 0 the numbered epoch folders. Folders whose
        /// names do not parse, such as a core's keys folder, are skipped.
        /// </summary>
        private IEnumerable<BackupLayoutItem> ReadGuidChildren(string path, int levelsBelow)
        {
            if (!IsDirectoryExists(path))
            {
                return Enumerable.Empty<BackupLayoutItem>();
            }

            if (levelsBelow == 0)
            {
                // The epoch folders, named by number.
                return EnumerateDirectories(path)
                    .Select(p => new { p, number = ParseNumber(GetName(p)) })
                    .Where(x => x.number.HasValue)
                    .Select(x => new BackupLayoutItem(x.p, Guid.Empty, x.number.Value, null))
                    .ToList();
            }

            var children = new List<BackupLayoutItem>();
            foreach (var childPath in EnumerateDirectories(path))
            {
                Guid id;
                if (Guid.TryParse(GetName(childPath), out id))
                {
                    // Items on GUID levels carry number 0; only segment and epoch items carry a
                    // real number.
                    children.Add(new BackupLayoutItem(childPath, id, 0, () => ReadGuidChildren(childPath, levelsBelow - 1)));
                }
            }

            return children;
        }

        private static uint? ParseNumber(string name)
        {
            uint number;
            // NumberStyles.None accepts digits only, with no sign, space or separator. "12" gives
            // 12 and "007" gives 7, while "-1", " 12" and anything above uint.MaxValue give null.
            return uint.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : (uint?)null;
        }

        private static string GetName(string path)
        {
            // Trailing slashes are trimmed first, so that "root\5\" gives "5" and not an empty
            // name.
            return Path.GetFileName(path.TrimEnd('/', '\\'));
        }

        private static string ToName(Guid id)
        {
            // The "D" form is 32 hex digits in hyphenated groups without braces, which
            // Guid.TryParse reads back when the tree is walked.
            return id.ToString("D");
        }

        private static string Combine(params string[] parts)
        {
            return Path.Combine(parts);
        }
    }
}
