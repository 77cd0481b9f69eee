namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The path operations, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IPathWrapper
    {
        string Combine(string path1, string path2);

        string ChangeExtension(string path, string extension);

        string GetDirectoryName(string path);

        string GetExtension(string path);

        string GetFileNameWithoutExtension(string path);

        string GetFullPath(string path);

        string GetPathRoot(string path);

        bool IsPathRooted(string path);
    }
}
