namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The file operations of the file system, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IFileWrapper
    {
        bool Exists(string path);
    }
}
