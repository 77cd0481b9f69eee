namespace Replay.Common.Contracts.Win32Api
{
    using System;

    /// <summary>
    /// What a search for files has visited so far; read while the search goes on.
    /// </summary>
    public class FindFileStatistics
    {
        public FindFileStatistics(string rootDirectory)
        {
            CurrentDirectory = rootDirectory;
        }

        public uint FilesVisited { get; set; }

        public uint DirectoriesVisited { get; set; }

        public string CurrentDirectory { get; set; }
    }
}
