namespace Replay.Common.Implementation.PathExtensions
{
    using System;
    using System.IO;

    /// <summary>
    /// Helpers for paths of files and directories.
    /// </summary>
    public static class PathExtensions
    {
        private const string ExtendedLengthPrefix = @"\\?\";

        private const string ExtendedLengthUncPrefix = @"\\?\UNC\";

        /// <summary>
        /// Ends the path of a directory with a separator; an empty path stays empty.
        /// </summary>
        public static string AppendDirPathSeparator(this string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            var last = path[path.Length - 1];
            return last == Path.DirectorySeparatorChar || last == Path.AltDirectorySeparatorChar || last == '\\' || last == '/'
                       ? path
                       : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Gets the part of <paramref name="fullPath"/> below <paramref name="basePath"/> (ignoring case); a path that is
        /// not below it is returned as it is.
        /// </summary>
        public static string GetRelativePath(this string basePath, string fullPath)
        {
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(fullPath))
            {
                return fullPath;
            }

            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }

            return fullPath.Substring(basePath.Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// Turns a Windows path into its extended-length form (\\?\C:\... or \\?\UNC\server\share\...), which is not
        /// limited to 260 characters. Paths already in that form, relative paths and paths of other systems stay as they are.
        /// </summary>
        public static string ToUncPath(this string path)
        {
            if (string.IsNullOrEmpty(path) || Path.DirectorySeparatorChar != '\\' || path.StartsWith(ExtendedLengthPrefix, StringComparison.Ordinal))
            {
                return path;
            }

            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return ExtendedLengthUncPrefix + path.Substring(2);
            }

            return Path.IsPathRooted(path) && path.Length > 1 && path[1] == ':'
                       ? ExtendedLengthPrefix + path
                       : path;
        }
    }
}
