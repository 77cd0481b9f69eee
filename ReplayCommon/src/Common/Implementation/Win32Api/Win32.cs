/*
 * Implements IWin32 with managed file, directory and drive classes plus Linux /proc files, in
 * place of native Windows calls. GetVolumePathName picks the longest drive mount point that
 * contains a path, and the disk-space and device lookups build on it. File search walks folders
 * depth-first with an explicit stack, pausing on an optional wait handle and stopping when the
 * callback returns false. Profile writes rewrite the whole INI file from memory, and the struct
 * variant hex-encodes bytes with a trailing checksum before using it. Writers from
 * CreateFileForWrite serialize positioned writes under a lock and complete synchronously.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Utilities;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Replay.Common.Implementation.Win32Api
{
    /// <summary>
    /// <see cref="IWin32"/> through the framework's file and drive classes, so that it works on every system
    /// the Core runs on; volumes are found by their mount points.
    /// </summary>
    public class Win32 : IWin32
    {
        public DiskFreeInfo GetDiskFreeSpaceInfo(string path)
        {
            // Sizes are those of the whole volume found by GetVolumePathName; AvailableFreeSpace
            // can be less than TotalFreeSpace for the current user.
            var drive = new DriveInfo(GetVolumePathName(path));
            return new DiskFreeInfo
            {
                UserAvailable = (ulong)drive.AvailableFreeSpace,
                TotalFree = (ulong)drive.TotalFreeSpace,
                Total = (ulong)drive.TotalSize
            };
        }

        public string GetVolumePathName(string path)
        {
            var fullPath = Path.GetFullPath(path);
            // Backslash separators mean Windows paths, compared without case; other systems
            // compare exactly.
            var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // The longest matching mount point wins. Example: for '/mnt/data/x' with drives '/'
            // and '/mnt/data', both match, '/mnt/data' is chosen and is returned as '/mnt/data/'.
            var mountPoint = DriveInfo.GetDrives()
                .Select(drive => drive.Name)
                .Where(name => IsBelow(fullPath, name, comparison))
                .OrderByDescending(name => name.Length)
                .FirstOrDefault();
            if (mountPoint == null)
            {
                throw new Win32ApiFailedException(string.Format(CultureInfo.InvariantCulture, "No volume holds '{0}'.", path));
            }

            return mountPoint.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? mountPoint : mountPoint + Path.DirectorySeparatorChar;
        }

        public string GetVolumeDeviceNameForPartition(string driveRootFolder)
        {
            // The root '/' trims to empty and is put back, so it can match the mount point field
            // of its /proc/mounts line.
            var mountPoint = GetVolumePathName(driveRootFolder).TrimEnd(Path.DirectorySeparatorChar);
            if (mountPoint.Length == 0)
            {
                mountPoint = Path.DirectorySeparatorChar.ToString();
            }

            const string mounts = "/proc/mounts";
            if (File.Exists(mounts))
            {
                // Each line is split on spaces: field 0 is the device and field 1 the mount point,
                // and the first matching line wins. Without the file the lookup throws.
                foreach (var fields in File.ReadAllLines(mounts).Select(line => line.Split(' ')).Where(fields => fields.Length > 1))
                {
                    if (string.Equals(fields[1], mountPoint, StringComparison.Ordinal))
                    {
                        return fields[0];
                    }
                }
            }

            throw new Win32ApiFailedException(string.Format(CultureInfo.InvariantCulture, "The device of '{0}' is not known.", driveRootFolder));
        }

        public ulong GetDirectorySize(string path, SearchOption searchOption)
        {
            // Adds file lengths only; folder entries count nothing.
            return (ulong)new DirectoryInfo(path).EnumerateFiles("*", searchOption).Sum(file => file.Length);
        }

        public void FindFilesByMultiplePatterns(string path, bool includeSubdirectories, StringCollection patterns, Func<Win32FindData, string, bool> callback,
            CancellationToken cancellationToken, WaitHandle proceed, FindFileStatistics statistics)
        {
            var expressions = patterns.Select(FileMask.ToRegex).ToList();
            // Depth-first walk with an explicit stack, so deep trees don't grow the call stack;
            // subfolders are visited in reverse listing order.
            var folders = new Stack<DirectoryInfo>();
            folders.Push(new DirectoryInfo(path));
            while (folders.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (proceed != null)
                {
                    // Blocks once per folder until proceed is signalled or the token is cancelled,
                    // then rechecks cancellation.
                    WaitHandle.WaitAny(new[] { proceed, cancellationToken.WaitHandle });
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var folder = folders.Pop();
                statistics.CurrentDirectory = folder.FullName;
                statistics.DirectoriesVisited++;
                FileSystemInfo[] entries;
                try
                {
                    entries = folder.GetFileSystemInfos();
                }
                catch (UnauthorizedAccessException)
                {
                    // Folders that can't be listed are skipped and still count as visited.
                    continue;
                }

                foreach (var entry in entries)
                {
                    var subfolder = entry as DirectoryInfo;
                    if (subfolder != null)
                    {
                        if (includeSubdirectories)
                        {
                            folders.Push(subfolder);
                        }

                        continue;
                    }

                    statistics.FilesVisited++;
                    // Any one pattern matching is enough; a callback returning false ends the
                    // whole search at once.
                    if (expressions.Any(expression => expression.IsMatch(entry.Name)) && !callback(ToFindData((FileInfo)entry), folder.FullName))
                    {
                        return;
                    }
                }
            }
        }

        public INativeIOWriter CreateFileForWrite(string path, bool writeThrough)
        {
            // Creates or truncates the file; other processes may read it while it is written.
            return new NativeIOWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096,
                writeThrough ? FileOptions.WriteThrough : FileOptions.None));
        }

        public bool WritePrivateProfileString(string section, string key, string value, string fileName)
        {
            var lines = File.Exists(fileName) ? File.ReadAllLines(fileName).ToList() : new List<string>();
            var sectionHeader = "[" + section + "]";
            // Section headers match case-insensitively after trimming; a missing section is
            // appended at the end together with the key.
            var sectionIndex = lines.FindIndex(line => string.Equals(line.Trim(), sectionHeader, StringComparison.OrdinalIgnoreCase));
            if (sectionIndex < 0)
            {
                lines.Add(sectionHeader);
                lines.Add(key + "=" + value);
            }
            else
            {
                // The section ends at the next line starting with '[', and the key is searched
                // only between the header and that line.
                var end = lines.FindIndex(sectionIndex + 1, line => line.TrimStart().StartsWith("[", StringComparison.Ordinal));
                end = end < 0 ? lines.Count : end;
                var keyIndex = lines.FindIndex(sectionIndex + 1, end - sectionIndex - 1,
                    line => line.Contains("=") && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase));
                if (keyIndex < 0)
                {
                    // A new key goes at the end of its section, just before the next header.
                    lines.Insert(end, key + "=" + value);
                }
                else
                {
                    lines[keyIndex] = key + "=" + value;
                }
            }

            // The whole file is rewritten on each call, and the result is always true.
            File.WriteAllLines(fileName, lines);
            return true;
        }

        public bool WritePrivateProfileStruct(string section, string key, byte[] data, string fileName)
        {
            var text = new StringBuilder();
            byte checksum = 0;
            foreach (var item in data)
            {
                text.Append(item.ToString("X2", CultureInfo.InvariantCulture));
                // The checksum is the byte sum modulo 256. Example: bytes 01 FF give '01FF' plus
                // checksum 00, so '01FF00' is stored.
                checksum = unchecked((byte)(checksum + item));
            }

            text.Append(checksum.ToString("X2", CultureInfo.InvariantCulture));
            return WritePrivateProfileString(section, key, text.ToString(), fileName);
        }

        public ulong GetPhysicallyInstalledSystemMemory()
        {
            throw new Win32ApiFailedException("The installed memory can't be read on this system.");
        }

        public ulong GetTotalPhysicalMemory()
        {
            const string memoryInformation = "/proc/meminfo";
            var line = File.Exists(memoryInformation) ? File.ReadLines(memoryInformation).FirstOrDefault(x => x.StartsWith("MemTotal:", StringComparison.Ordinal)) : null;
            if (line == null)
            {
                throw new Win32ApiFailedException("The total memory can't be read on this system.");
            }

            // Example: 'MemTotal:  16318480 kB' yields '16318480', and times 1024 gives bytes.
            return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture) * 1024;
        }

        private static bool IsBelow(string path, string mountPoint, StringComparison comparison)
        {
            var root = mountPoint.TrimEnd(Path.DirectorySeparatorChar);
            // An empty root ('/') holds every path; otherwise the path must equal the root or
            // continue with a separator, so '/mnt/a' does not claim '/mnt/ab'.
            return root.Length == 0
                || string.Equals(path, root, comparison)
                || path.StartsWith(root + Path.DirectorySeparatorChar, comparison);
        }

        private static Win32FindData ToFindData(FileInfo file)
        {
            // The 64-bit length is split into two 32-bit halves; example: 5 GiB (0x140000000)
            // gives high 1 and low 0x40000000.
            var length = (ulong)file.Length;
            return new Win32FindData
            {
                FileAttributes = (uint)file.Attributes,
                CreationTime = ToFileTime(file.CreationTimeUtc),
                LastAccessTime = ToFileTime(file.LastAccessTimeUtc),
                LastWriteTime = ToFileTime(file.LastWriteTimeUtc),
                FileSizeHigh = (uint)(length >> 32),
                FileSizeLow = (uint)(length & uint.MaxValue),
                FileName = file.Name
            };
        }

        private static ComTypes.FILETIME ToFileTime(DateTime time)
        {
            var value = time.ToFileTimeUtc();
            // Same high and low split of the 64-bit value; the int casts keep the bit pattern,
            // which FileTimeExtensions.ToDateTimeUtc reads back through uint casts.
            return new ComTypes.FILETIME { dwHighDateTime = (int)(value >> 32), dwLowDateTime = (int)(value & uint.MaxValue) };
        }

        private sealed class NativeIOWriter : INativeIOWriter
        {
            private readonly FileStream _stream;
            private readonly object _lock = new object();

            public NativeIOWriter(FileStream stream)
            {
                _stream = stream;
            }

            public void SetFileSize(ulong size)
            {
                lock (_lock)
                {
                    _stream.SetLength((long)size);
                }
            }

            public Task StartWrite(IBuffer<byte> buffer, uint bufferOffset, ulong fileOffset, ulong length, object state)
            {
                // Keeps each seek and its write together, so concurrent callers can't move the
                // position between them.
                lock (_lock)
                {
                    _stream.Position = (long)fileOffset;
                    _stream.Write(buffer.Block, (int)bufferOffset, (int)length);
                }

                // The write has already finished; the returned task is complete and carries the
                // caller's state.
                return Task.FromResult(state);
            }

            public void Dispose()
            {
                _stream.Dispose();
            }
        }
    }
}
