namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The directory operations of the file system, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IDirectoryWrapper
    {
        bool Exists(string path);

        void CreateDirectory(string path);
    }
}
