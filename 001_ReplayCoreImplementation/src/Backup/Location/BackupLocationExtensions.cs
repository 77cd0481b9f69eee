using System;
using System.Globalization;
using System.IO;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Cloud;

namespace Replay.Core.Implementation.Backup.Location
{
    /// <summary>
    /// What the archive jobs ask of a location beyond its data: whether it is in a cloud and the
    /// path that tells two archives apart.
    /// </summary>
    public static class BackupLocationExtensions
    {
        public static bool IsCloudLocation(this BackupLocation location)
        {
            return location is CloudBackupLocation;
        }

        /// <summary>
        /// The full path of the archive folder. For a cloud location it is the account, container
        /// and folder, for example "Archives (Amazon S3):backups/core1"; for a local or network
        /// folder the rooted path without a trailing separator.
        /// </summary>
        public static string GetFullPath(this BackupLocation location, ICloudService cloudService)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            var cloudLocation = location as CloudBackupLocation;
            if (cloudLocation == null)
            {
                var path = string.IsNullOrEmpty(location.Path) ? location.Path : Path.GetFullPath(location.Path);
                return path == null ? null : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            var account = cloudService == null ? null : cloudService.GetCloudAccount(cloudLocation.AccountId);
            var accountName = account == null
                ? cloudLocation.AccountId.ToString()
                : string.Format(CultureInfo.InvariantCulture, "{0} ({1})", account.DisplayName, account.CloudType);
            var folder = (cloudLocation.Path ?? string.Empty).Trim('/', '\\');

            return string.IsNullOrEmpty(folder)
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1}", accountName, cloudLocation.ContainerName)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1}/{2}", accountName, cloudLocation.ContainerName, folder);
        }
    }
}
