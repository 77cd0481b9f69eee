namespace Replay.Core.Implementation.FileSearch.Jobs
{
    using System;

    /// <summary>
    /// A file of an NTFS volume as its master file table tells of it.
    /// </summary>
    public sealed class NtfsFileEntry
    {
        public NtfsFileEntry(string path, long length, DateTime lastWriteTimeUtc)
        {
            Path = path;
            Length = length;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }

        /// <summary>
        /// Gets the path of the file below the root of the volume, such as "Users\Bob\a.txt".
        /// </summary>
        public string Path { get; private set; }

        public long Length { get; private set; }

        public DateTime LastWriteTimeUtc { get; private set; }
    }
}
