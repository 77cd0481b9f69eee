using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    /// <summary>
    /// The file operations of the file system, behind an interface so that their callers can be tested.
    /// </summary>
    public interface IFileWrapper
    {
        bool Exists(string path);

        void Delete(string path);

        StreamWriter CreateText(string path);

        void WriteAllBytes(string path, byte[] bytes);
    }
}
