using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public class FileWrapper : IFileWrapper
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }
    }
}
