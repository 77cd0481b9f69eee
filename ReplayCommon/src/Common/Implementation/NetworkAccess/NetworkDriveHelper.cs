using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.NetworkAccess
{
    /// <summary>
    /// Connections to network shares through the Windows networking API (mpr.dll, WNetAddConnection2 and WNetCancelConnection2).
    /// </summary>
    public class NetworkDriveHelper
    {
        private const int ResourceTypeDisk = 1;
        private const int ConnectTemporary = 4;
        private const int ErrorSessionCredentialConflict = 1219;
        private const int ErrorAlreadyAssigned = 85;
        private const int ErrorNotConnected = 2250;

        /// <summary>Connects to the share, optionally under a local drive name ("Z:"); an existing connection to it is kept.</summary>
        public void Connect(string shareName, string localName, string userName, string password)
        {
            var resource = new NetResource
            {
                Type = ResourceTypeDisk,
                LocalName = localName,
                RemoteName = shareName
            };

            var result = WNetAddConnection2(resource, password, string.IsNullOrEmpty(userName) ? null : userName, ConnectTemporary);
            if (result == ErrorSessionCredentialConflict && localName == null)
            {
                // Already connected to the server under another account: that connection is used.
                return;
            }

            if (result != 0 && !(result == ErrorAlreadyAssigned && localName == null))
            {
                throw new Win32Exception(result, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Cannot connect to '{0}'", shareName));
            }
        }

        public void Disconnect(string name)
        {
            var result = WNetCancelConnection2(name, 0, true);
            if (result != 0 && result != ErrorNotConnected)
            {
                throw new Win32Exception(result, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Cannot disconnect '{0}'", name));
            }
        }

        /// <summary>A drive letter ("Z:") that no drive uses, from Z downwards.</summary>
        public string GetFreeDriveName()
        {
            var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToList();
            for (var letter = 'Z'; letter >= 'D'; letter--)
            {
                if (!used.Contains(letter))
                {
                    return letter + ":";
                }
            }

            throw new IOException("No free drive letter");
        }

        /// <summary>The share part of a UNC path: \\server\share.</summary>
        public static string GetShareName(string path)
        {
            var parts = path.TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "'{0}' is not a network share path", path), "path");
            }

            return @"\\" + parts[0] + @"\" + parts[1];
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }
    }
}
