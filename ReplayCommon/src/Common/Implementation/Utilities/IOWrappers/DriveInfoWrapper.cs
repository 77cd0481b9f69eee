/*
 * Checks that the root of a path exists before the path is used, and throws DriveNotFoundException
 * otherwise.
 */
using System.IO;

namespace Replay.Common.Implementation.Utilities.IOWrappers
{
    public class DriveInfoWrapper : IDriveInfoWrapper
    {
        public void ValidateDriveExists(string path)
        {
            // A relative path resolves against the current directory, so it checks the current
            // drive.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new DriveNotFoundException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The drive of '{0}' does not exist.", path));
            }
        }
    }
}
