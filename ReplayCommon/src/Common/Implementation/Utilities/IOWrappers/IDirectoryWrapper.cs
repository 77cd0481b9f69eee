using System.Collections.Generic;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The directory operations of the file system, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IDirectoryWrapper
    {
        bool Exists(string path);

        void CreateDirectory(string path);

        void Delete(string path, bool recursive);

        string[] GetFiles(string path);

        string[] GetFiles(string path, string searchPattern);

        string[] GetDirectories(string path);

        IEnumerable<string> EnumerateFiles(string path, string searchPattern);

        IEnumerable<string> EnumerateFileSystemEntries(string path);

        string GetDirectoryRoot(string path);

        /// <summary>
        /// Whether a file can be created (and deleted again) in the directory.
        /// </summary>
        bool HasWritePermissions(string path);
    }
}
