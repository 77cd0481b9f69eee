using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// The file system of a path, and whether it takes files of 4 GB and more (FAT and FAT32 don't).
    /// </summary>
    public interface IDiskInformation
    {
        bool IsPathSupportsLargeFiles(string path);

        /// <summary>Whether a file of the size fits the file system of the path (the account is for a network path).</summary>
        bool IsFileSizeSuitableForPath(ulong size, string path, string userName, string password);

        bool IsFileSystemSupportsLargeFiles(string fileSystemName);

        /// <summary>The name of the file system of the path ("NTFS", "FAT32", ...); empty when it can't be found.</summary>
        string GetFileSystemName(string path);

        FileSystemType GetFileSystemType(string path);
    }
}
