using System;

namespace Replay.Common.Contracts.Utilities
{
    /// <summary>
    /// Reads Windows paths the way a Hyper-V host writes them, whatever system the Core runs on: a drive path ("C:\VMs\a.vhdx"),
    /// a cluster shared volume ("C:\ClusterStorage\Volume1\a.vhdx") or a share ("\\server\share\a.vhdx").
    /// </summary>
    public static class PathWrapper
    {
        private const string ClusterStorageFolder = "ClusterStorage";
        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// "\\server\share" for a share path, "C:\" for a drive path, the empty string for a relative or empty path.
        /// </summary>
        public static string GetPathRoot(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            if (IsPathInSharedFolder(path))
            {
                string[] parts = path.TrimStart(Separators).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length >= 2 ? @"\\" + parts[0] + @"\" + parts[1] : @"\\" + (parts.Length > 0 ? parts[0] : string.Empty);
            }

            if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                return path.Substring(0, 2) + @"\";
            }

            return string.Empty;
        }

        /// <summary>
        /// Whether the path is on a share ("\\server\share\...").
        /// </summary>
        public static bool IsPathInSharedFolder(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length > 2 && (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal));
        }

        /// <summary>
        /// Whether the path is on a cluster shared volume (the ClusterStorage folder of the system drive of a node).
        /// </summary>
        public static bool IsPathOnCsv(string path)
        {
            string root = GetPathRoot(path);
            if (root.Length != 3)
            {
                return false;
            }

            string[] parts = path.Substring(root.Length).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 && string.Equals(parts[0], ClusterStorageFolder, StringComparison.OrdinalIgnoreCase);
        }
    }
}
