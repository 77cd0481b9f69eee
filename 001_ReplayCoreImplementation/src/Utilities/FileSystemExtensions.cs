using System.Globalization;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Utilities
{
    public static class FileSystemExtensions
    {
        /// <summary>
        ///     Returns canonical name of file system object. Format is #Id.
        /// </summary>
        public static string CanonicalName(this IFileSystemObject fileSystemObject)
        {
            return "#" + fileSystemObject.Id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns canonical path (names are built up from ids, not actual object names; prepends with a slash).
        /// </summary>
        public static string CanonicalPath(this IFileSystemObject fileSystemObject)
        {
            // The path is built recursively up to the root. For example, id 7 under id 3 under
            // root id 1 gives "/#1/#3/#7".
            if (fileSystemObject.Parent != null)
            {
                return fileSystemObject.Parent.CanonicalPath() + "/" + fileSystemObject.CanonicalName();
            }

            return "/" + fileSystemObject.CanonicalName();
        }
    }
}
