/*
 * Passes path operations straight to System.IO.Path, so that callers holding IPathWrapper can be
 * tested, with results identical to Path's.
 */
using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public class PathWrapper : IPathWrapper
    {
        public string Combine(string path1, string path2)
        {
            // A rooted second part replaces the first: combining C:\x with D:\y gives D:\y.
            return Path.Combine(path1, path2);
        }

        public string ChangeExtension(string path, string extension)
        {
            return Path.ChangeExtension(path, extension);
        }

        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public string GetExtension(string path)
        {
            // The result keeps the dot: b.bak gives .bak, and a name without an extension gives an
            // empty string.
            return Path.GetExtension(path);
        }

        public string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }

        public bool IsPathRooted(string path)
        {
            return Path.IsPathRooted(path);
        }
    }
}
