namespace Replay.Common.Implementation.Utilities
{
    using System.IO;

    /// <summary>
    /// Lists the files of a directory of the local file system.
    /// </summary>
    public class DirectoryResolver : IDirectoryResolver
    {
        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
    }
}
