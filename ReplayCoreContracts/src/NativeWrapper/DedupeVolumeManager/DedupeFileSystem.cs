// Stand-in for the native dedupe volume manager engine, which can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.NativeWrapper.DedupeVolumeManager
{
    /// <summary>
    /// One file system of a dedupe volume: a folder on disk. Its header (dfs.header, in the metadata
    /// folder or else the data folder) holds its settings; each record is a file in records/, each
    /// RPFS file a file in rpfs/ of the data folder.
    /// </summary>
    public class DedupeFileSystem
    {
        internal const string HeaderFileName = "dfs.header";
        private const string RecordsFolderName = "records";
        private const string RpfsFolderName = "rpfs";

        /// <summary>
        /// Opens an existing file system from its header. A missing header gives NotFound, and Load
        /// then throws if DeviceId, Size, AverageRecordSize or SectorSize is absent or unparsable.
        /// Nothing on disk is changed.
        /// </summary>
        public DedupeFileSystem(DfsDescriptor descriptor)
        {
            Descriptor = descriptor;
            var header = ReadHeader(descriptor);
            if (header == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "No file system found in '{0}'", descriptor.DataPath));
            }

            Load(header);
        }

        public DfsDescriptor Descriptor { get; private set; }

        /// <summary>
        /// Raised after a reformat, so that the volume of the file system drops the records it deleted.
        /// </summary>
        internal event Action Reformatted;

        public bool IsMounted { get; private set; }

        public string Label { get; private set; }

        public ushort FileSystemDeviceId { get; private set; }

        public ulong Size { get; private set; }

        public uint AverageRecordSize { get; private set; }

        public uint SectorSize { get; private set; }

        /// <summary>
        /// Counts whole sectors in Size and gives 0 when SectorSize is 0. Integer division drops a
        /// partial sector, so a Size of 1,049,000 with 512-byte sectors gives 2048.
        /// </summary>
        public ulong TotalSectors
        {
            get { return SectorSize == 0 ? 0 : Size / SectorSize; }
        }

        /// <summary>
        /// Counts records of average size that fit in Size and gives 0 when AverageRecordSize is 0;
        /// for example 1,048,576 / 8192 = 128.
        /// </summary>
        public ulong TotalRecords
        {
            get { return AverageRecordSize == 0 ? 0 : Size / AverageRecordSize; }
        }

        public DateTime Created { get; private set; }

        public DateTime Mounted { get; private set; }

        public DateTime Unmounted { get; private set; }

        /// <summary>
        /// Mirrors the header's Clean line. Mount writes it as false, while Unmount, MarkClean and
        /// Create write it as true, so a file system left mounted reads as unclean on the next
        /// open.
        /// </summary>
        internal bool UnmountedCleanly { get; private set; }

        internal FileSystemMountMode Mode { get; private set; }

        internal string RecordsPath
        {
            get { return Path.Combine(Descriptor.DataPath, RecordsFolderName); }
        }

        internal string RpfsPath
        {
            get { return Path.Combine(Descriptor.DataPath, RpfsFolderName); }
        }

        /// <summary>
        /// The device id stored in the file system's header, 0 when there is none.
        /// </summary>
        public static uint GetStoredDeviceId(DfsDescriptor descriptor)
        {
            // Reads the header fresh from disk, so no open file system is needed. A missing
            // header, a missing DeviceId or a value outside the ushort range (70000, say) all give
            // 0.
            var header = ReadHeader(descriptor);
            string value;
            ushort deviceId;
            return header != null && header.TryGetValue("DeviceId", out value) && ushort.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out deviceId) ? deviceId : 0u;
        }

        /// <summary>
        /// The size that unbuffered access to the path must be aligned to; 0 when the path's drive
        /// can't be found.
        /// </summary>
        public static uint DetermineUnbufferedAccessSize(string path)
        {
            try
            {
                // A null or empty path skips the root lookup. A relative path is first resolved
                // against the current directory, and any root that exists gives 4096.
                var root = string.IsNullOrEmpty(path) ? null : Path.GetPathRoot(Path.GetFullPath(path));
                return !string.IsNullOrEmpty(root) && Directory.Exists(root) ? 4096u : 0u;
            }
            catch (Exception)
            {
                // GetFullPath throws on bad characters or an over-long path; these are reported as
                // 0, like an unknown drive.
                return 0;
            }
        }

        /// <summary>
        /// Deletes both folders with their contents and recreates them, resets Created and rewrites
        /// the header before Reformatted fires, so handlers see the new state. Mount state, label,
        /// id and sizes are kept.
        /// </summary>
        public void Reformat()
        {
            DeleteFolder(RecordsPath);
            DeleteFolder(RpfsPath);
            Directory.CreateDirectory(RecordsPath);
            Directory.CreateDirectory(RpfsPath);
            Created = DateTime.UtcNow;
            WriteHeader();
            Reformatted?.Invoke();
        }

        public void Mount()
        {
            // Both the data folder and a readable header must exist; otherwise the offline
            // exception is thrown and nothing is changed.
            if (!Directory.Exists(Descriptor.DataPath) || ReadHeader(Descriptor) == null)
            {
                throw new DedupeVolumeManagerOfflineException(string.Format(CultureInfo.InvariantCulture, "File system {0} in '{1}' can't be reached", FileSystemDeviceId, Descriptor.DataPath));
            }

            Directory.CreateDirectory(RecordsPath);
            Directory.CreateDirectory(RpfsPath);
            IsMounted = true;
            Mounted = DateTime.UtcNow;
            // Clean=False is written before any use, so a process that stops without Unmount or
            // MarkClean leaves a header that Check reports as NotUnmountedCleanly.
            UnmountedCleanly = false;
            WriteHeader();
        }

        public void Unmount()
        {
            // Calling Unmount twice, or on a file system never mounted, does nothing and leaves
            // the header untouched.
            if (!IsMounted)
            {
                return;
            }

            IsMounted = false;
            Unmounted = DateTime.UtcNow;
            UnmountedCleanly = true;
            // The header is rewritten only while the data folder exists; otherwise only the
            // in-memory state changes. The test is on DataPath even when the header sits in the
            // metadata folder.
            if (Directory.Exists(Descriptor.DataPath))
            {
                WriteHeader();
            }
        }

        public void SetMode(FileSystemMountMode mode)
        {
            Mode = mode;
        }

        /// <summary>
        /// Appends the ids in ascending order without clearing the caller's list, so ids already in
        /// the list stay in front and may repeat.
        /// </summary>
        public void ScanForRpfsFileIds(LinkedList<ulong> rpfsFileIds)
        {
            if (rpfsFileIds == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.BadInputParameters, "No list to fill");
            }

            foreach (var id in GetRpfsFileIds())
            {
                rpfsFileIds.AddLast(id);
            }
        }

        /// <summary>
        /// Writes the header of a new file system without opening it. Only the descriptor, the data
        /// path, the record size and the sector size are checked; the id, Size and label are taken
        /// as given.
        /// </summary>
        internal static void Create(DfsDescriptor descriptor, uint averageBytesPerRecord, uint bytesPerSector, ulong size, ushort fileSystemDeviceId, Guid repositoryId, string label, bool overwrite)
        {
            if (descriptor == null || string.IsNullOrEmpty(descriptor.DataPath) || averageBytesPerRecord == 0 || bytesPerSector == 0)
            {
                throw new DedupeVolumeManagerException(ResultCodes.BadInputParameters, "A file system needs a data path, a record size and a sector size");
            }

            // An existing header means a file system is already there. Without overwrite this
            // gives AlreadyExists; with overwrite the records and rpfs folders are deleted here
            // and the header is replaced below.
            if (ReadHeader(descriptor) != null)
            {
                if (!overwrite)
                {
                    throw new DedupeVolumeManagerException(ResultCodes.AlreadyExists, string.Format(CultureInfo.InvariantCulture, "A file system already exists in '{0}'", descriptor.DataPath));
                }

                DeleteFolder(Path.Combine(descriptor.DataPath, RecordsFolderName));
                DeleteFolder(Path.Combine(descriptor.DataPath, RpfsFolderName));
            }

            try
            {
                Directory.CreateDirectory(descriptor.DataPath);
                if (!string.IsNullOrEmpty(descriptor.MetadataPath))
                {
                    Directory.CreateDirectory(descriptor.MetadataPath);
                }

                Directory.CreateDirectory(Path.Combine(descriptor.DataPath, RecordsFolderName));
                Directory.CreateDirectory(Path.Combine(descriptor.DataPath, RpfsFolderName));
            }
            catch (Exception ex)
            {
                // UnauthorizedAccessException becomes AccessDenied and every other exception
                // becomes IoError, keeping the original message.
                throw new DedupeVolumeManagerException(ex is UnauthorizedAccessException ? ResultCodes.AccessDenied : ResultCodes.IoError, ex.Message);
            }

            // Uses the private constructor, so no header is read. Mounted and Unmounted stay
            // DateTime.MinValue and Clean is written as True, so the new file system passes Check.
            var fileSystem = new DedupeFileSystem
            {
                Descriptor = descriptor,
                Label = label,
                FileSystemDeviceId = fileSystemDeviceId,
                Size = size,
                AverageRecordSize = averageBytesPerRecord,
                SectorSize = bytesPerSector,
                Created = DateTime.UtcNow,
                UnmountedCleanly = true,
                RepositoryId = repositoryId
            };
            fileSystem.WriteHeader();
        }

        /// <summary>
        /// What a check of the header finds: 0 valid, else FileSystemCheckResults flags.
        /// </summary>
        internal static uint Check(DfsDescriptor descriptor)
        {
            var header = ReadHeader(descriptor);
            if (header == null || !header.ContainsKey("DeviceId") || !header.ContainsKey("Size"))
            {
                // A missing header, or one without DeviceId or Size, returns InvalidHeader alone,
                // with no other flag.
                return (uint)FileSystemCheckResults.InvalidHeader;
            }

            uint result = 0;
            // A descriptor id of 0 skips this comparison. A stored id of 5 against a descriptor id
            // of 3 adds InvalidDeviceId, and with Clean=False as well the result holds both flags.
            if (descriptor.FileSystemDeviceId != 0 && GetStoredDeviceId(descriptor) != descriptor.FileSystemDeviceId)
            {
                result |= (uint)FileSystemCheckResults.InvalidDeviceId;
            }

            string clean;
            // A missing Clean line counts as not clean, while text that is not a boolean makes
            // bool.Parse throw instead of setting a flag.
            if (!header.TryGetValue("Clean", out clean) || !bool.Parse(clean))
            {
                result |= (uint)FileSystemCheckResults.NotUnmountedCleanly;
            }

            return result;
        }

        /// <summary>
        /// Unlike Check, a missing header throws NotFound rather than returning a result; a missing
        /// Clean line gives false.
        /// </summary>
        internal static bool IsClean(DfsDescriptor descriptor)
        {
            var header = ReadHeader(descriptor);
            if (header == null)
            {
                throw new DedupeVolumeManagerException(ResultCodes.NotFound, string.Format(CultureInfo.InvariantCulture, "No file system found in '{0}'", descriptor.DataPath));
            }

            string clean;
            return header.TryGetValue("Clean", out clean) && bool.Parse(clean);
        }

        internal IEnumerable<ulong> GetRpfsFileIds()
        {
            if (!Directory.Exists(RpfsPath))
            {
                return Enumerable.Empty<ulong>();
            }

            // Names are parsed as hex, the inverse of GetRpfsFilePath, so 000000000000001a.rpfs
            // gives 26, and a non-hex name makes ulong.Parse throw. ToList returns a sorted
            // snapshot.
            return Directory.GetFiles(RpfsPath, "*.rpfs")
                .Select(x => ulong.Parse(Path.GetFileNameWithoutExtension(x), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .OrderBy(x => x)
                .ToList();
        }

        internal string GetRecordPath(ulong recordId)
        {
            // Uses sixteen zero-padded lowercase hex digits, so id 26 becomes 000000000000001a.rec
            // and the names sort in id order.
            return Path.Combine(RecordsPath, recordId.ToString("x16", CultureInfo.InvariantCulture) + ".rec");
        }

        internal string GetRpfsFilePath(ulong fileId)
        {
            return Path.Combine(RpfsPath, fileId.ToString("x16", CultureInfo.InvariantCulture) + ".rpfs");
        }

        internal void MarkClean()
        {
            UnmountedCleanly = true;
            WriteHeader();
        }

        private DedupeFileSystem()
        {
        }

        private Guid RepositoryId { get; set; }

        private static string GetHeaderPath(DfsDescriptor descriptor)
        {
            return Path.Combine(string.IsNullOrEmpty(descriptor.MetadataPath) ? descriptor.DataPath : descriptor.MetadataPath, HeaderFileName);
        }

        private static Dictionary<string, string> ReadHeader(DfsDescriptor descriptor)
        {
            // An empty DataPath gives null even when MetadataPath is set, so every caller treats
            // it as no file system.
            if (descriptor == null || string.IsNullOrEmpty(descriptor.DataPath))
            {
                return null;
            }

            var path = GetHeaderPath(descriptor);
            if (!File.Exists(path))
            {
                return null;
            }

            // Each line is split at its first '=' only, so values may contain '='. Lines without
            // '=' are dropped, and a key repeated on two lines makes ToDictionary throw.
            return File.ReadAllLines(path)
                .Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x[0], x => x[1]);
        }

        private static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// A missing or empty date reads as DateTime.MinValue; RoundtripKind keeps the UTC kind
        /// that the 'o' format wrote.
        /// </summary>
        private static DateTime ParseDate(Dictionary<string, string> header, string key)
        {
            string value;
            return header.TryGetValue(key, out value) && value.Length > 0
                ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : DateTime.MinValue;
        }

        private void Load(Dictionary<string, string> header)
        {
            string value;
            // Label, RepositoryId and Clean are optional, defaulting to empty, Guid.Empty and
            // false. The four size and id lines are required, and a missing one makes the indexer
            // throw KeyNotFoundException.
            Label = header.TryGetValue("Label", out value) ? value : string.Empty;
            FileSystemDeviceId = ushort.Parse(header["DeviceId"], CultureInfo.InvariantCulture);
            Size = ulong.Parse(header["Size"], CultureInfo.InvariantCulture);
            AverageRecordSize = uint.Parse(header["AverageRecordSize"], CultureInfo.InvariantCulture);
            SectorSize = uint.Parse(header["SectorSize"], CultureInfo.InvariantCulture);
            RepositoryId = header.TryGetValue("RepositoryId", out value) ? Guid.Parse(value) : Guid.Empty;
            UnmountedCleanly = header.TryGetValue("Clean", out value) && bool.Parse(value);
            Created = ParseDate(header, "Created");
            Mounted = ParseDate(header, "Mounted");
            Unmounted = ParseDate(header, "Unmounted");
        }

        private void WriteHeader()
        {
            // Every field is written each time in invariant culture, with dates in the round-trip
            // 'o' format, so Load reads back exactly what is stored here.
            var lines = new[]
            {
                "Label=" + Label,
                "DeviceId=" + FileSystemDeviceId.ToString(CultureInfo.InvariantCulture),
                "RepositoryId=" + RepositoryId.ToString(),
                "Size=" + Size.ToString(CultureInfo.InvariantCulture),
                "AverageRecordSize=" + AverageRecordSize.ToString(CultureInfo.InvariantCulture),
                "SectorSize=" + SectorSize.ToString(CultureInfo.InvariantCulture),
                "Clean=" + UnmountedCleanly.ToString(CultureInfo.InvariantCulture),
                "Created=" + Created.ToString("o", CultureInfo.InvariantCulture),
                "Mounted=" + Mounted.ToString("o", CultureInfo.InvariantCulture),
                "Unmounted=" + Unmounted.ToString("o", CultureInfo.InvariantCulture)
            };
            var path = GetHeaderPath(Descriptor);
            // The header goes to a .tmp file first and is then moved over the old one, so a failed
            // write leaves the previous header in place. The old file is deleted before the move
            // because File.Move will not replace an existing file.
            File.WriteAllLines(path + ".tmp", lines);
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(path + ".tmp", path);
        }
    }
}
