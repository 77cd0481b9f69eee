using System;
using System.ComponentModel;
using System.IO;

namespace Replay.Common.Implementation.NetworkAccess
{
    /// <summary>
    /// <see cref="INetworkShareMapper"/> through <see cref="NetworkDriveHelper"/>.
    /// </summary>
    public class NetworkShareMapper : INetworkShareMapper
    {
        private readonly NetworkDriveHelper _networkDriveHelper;

        public NetworkShareMapper()
            : this(new NetworkDriveHelper())
        {
        }

        public NetworkShareMapper(NetworkDriveHelper networkDriveHelper)
        {
            if (networkDriveHelper == null)
            {
                throw new ArgumentNullException("networkDriveHelper");
            }

            _networkDriveHelper = networkDriveHelper;
        }

        public bool IsNetworkPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                var root = Path.GetPathRoot(path);
                return !string.IsNullOrEmpty(root) && root.Length >= 2 && root[1] == ':' && new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public void AuthenticateNetworkPath(string path, string userName, string password)
        {
            if (!IsUncPath(path))
            {
                return;
            }

            _networkDriveHelper.Connect(NetworkDriveHelper.GetShareName(path), null, userName, password);
        }

        public bool HasWritePermissions(string path, string userName, string password)
        {
            try
            {
                AuthenticateNetworkPath(path, userName, password);
                Directory.CreateDirectory(path);
                var probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
                using (File.Create(probe, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }

        public string MapNetworkPathToLocalDrive(string path, string userName, string password)
        {
            if (!IsUncPath(path))
            {
                return path;
            }

            var shareName = NetworkDriveHelper.GetShareName(path);
            var driveName = _networkDriveHelper.GetFreeDriveName();
            _networkDriveHelper.Connect(shareName, driveName, userName, password);
            var rest = path.Length > shareName.Length ? path.Substring(shareName.Length).TrimStart('\\') : string.Empty;
            return Path.Combine(driveName + @"\", rest);
        }

        public void UnmapNetworkPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var name = IsUncPath(path) ? NetworkDriveHelper.GetShareName(path) : Path.GetPathRoot(path).TrimEnd('\\');
            _networkDriveHelper.Disconnect(name);
        }

        private static bool IsUncPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\", StringComparison.Ordinal) &&
                   !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal);
        }
    }
}
