/*
 * Passes file operations straight to System.IO.File, so that callers holding IFileWrapper can be
 * tested.
 */
using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public class FileWrapper : IFileWrapper
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public StreamWriter CreateText(string path)
        {
            // The caller owns the returned writer and must dispose it; an existing file at the
            // path is overwritten.
            return File.CreateText(path);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
        }
    }
}
