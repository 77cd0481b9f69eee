using System.IO;
using System.Linq;

namespace Replay.Core.Contracts.Utilities
{
    /// <summary>
    /// Sizes of files and folders on the local disks.
    /// </summary>
    public class DiskHelper : IDiskHelper
    {
        public bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public bool IsDirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Deletes the folder with everything below it.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            Directory.Delete(path, true);
        }

        /// <summary>
        /// The size of every file below the folder, sub-folders included.
        /// </summary>
        public long GetDirectorySize(string path)
        {
            return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        public long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }
    }
}
