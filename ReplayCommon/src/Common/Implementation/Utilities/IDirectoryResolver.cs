namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// Lists the files of a directory (a seam over the file system).
    /// </summary>
    public interface IDirectoryResolver
    {
        /// <summary>
        /// The full paths of the files of the directory whose names match the pattern ("*.ext").
        /// </summary>
        string[] GetFiles(string path, string searchPattern);
    }
}
