/*
 * Makes a folder on a remote host reachable as a UNC path. CreateNetworkShareForRemoteLocation
 * reuses or creates a Win32_Share through the WMI wrapper, then authenticates \\host\share with
 * the stored account. The two lists record exactly what this instance created or connected, so
 * Dispose undoes only those. It unmaps the paths first, then deletes the shares, and leaves shares
 * that already existed in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.NetworkAccess;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Shares a host's folder through WMI (Win32_Share) under a new name, connects to it with the
    /// account and, when disposed, drops the connections and deletes the shares it made. A folder
    /// already shared is used through its existing share.
    /// </summary>
    public class HyperVRemoteLocationShare : IHyperVRemoteLocationShare
    {
        private readonly string _hostName;
        private readonly string _userName;
        private readonly string _password;
        private readonly IWmiWrapper _wmiWrapper;
        private readonly INetworkShareMapper _networkShareMapper;
        /// <summary>
        /// Names of the shares this instance created. Existing shares that were reused are not in
        /// this list, so they survive Dispose.
        /// </summary>
        private readonly List<string> _createdShares = new List<string>();
        /// <summary>
        /// UNC paths authenticated through the mapper. The list is filled only when a mapper was
        /// given, which is what lets Dispose call the mapper without a null check.
        /// </summary>
        private readonly List<string> _connectedPaths = new List<string>();

        public HyperVRemoteLocationShare(string hostName, string userName, string password, IWmiWrapper wmiWrapper, INetworkShareMapper networkShareMapper)
        {
            if (wmiWrapper == null)
            {
                throw new ArgumentNullException("wmiWrapper");
            }

            _hostName = hostName;
            _userName = userName;
            _password = password;
            _wmiWrapper = wmiWrapper;
            _networkShareMapper = networkShareMapper;
        }

        public string CreateNetworkShareForRemoteLocation(string localPath, bool readOnly)
        {
            if (string.IsNullOrEmpty(localPath))
            {
                throw new ArgumentNullException("localPath");
            }

            var path = localPath.TrimEnd('\\');
            string shareName;
            // A share whose path equals the folder, ignoring case and trailing backslashes, is
            // reused. A share with a null path never matches, because the folder is non-empty.
            var existing = _wmiWrapper.EnumShares().FirstOrDefault(s => string.Equals((s.Path ?? string.Empty).TrimEnd('\\'), path, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                shareName = existing.Name;
            }
            else
            {
                // The name is random, built from the first 12 hex digits of a new GUID, for
                // example HyperVExport3f2a9c1b7d04, so two calls are unlikely to pick the same
                // name.
                shareName = "HyperVExport" + Guid.NewGuid().ToString("N").Substring(0, 12);
                try
                {
                    // The third argument is "read only" or null, depending on readOnly. Any
                    // failure other than OutOfMemoryException is rewrapped as WmiShareException
                    // naming the path and host.
                    _wmiWrapper.CreateShare(path, shareName, readOnly ? "read only" : null, null);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    throw new WmiShareException(string.Format(CultureInfo.InvariantCulture, "Cannot share '{0}' on '{1}': {2}", path, _hostName, ex.Message), ex);
                }

                // The name is recorded only after CreateShare returns, so a share whose creation
                // failed is never deleted later.
                _createdShares.Add(shareName);
            }

            // A second call for the same folder reuses the share made by the first call and adds
            // this path to _connectedPaths a second time.
            var networkPath = string.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", _hostName, shareName);
            if (_networkShareMapper != null)
            {
                _networkShareMapper.AuthenticateNetworkPath(networkPath, _userName, _password);
                _connectedPaths.Add(networkPath);
            }

            return networkPath;
        }

        public void Dispose()
        {
            // Connections are dropped before their shares are deleted. A Win32Exception from an
            // unmap or a WmiException from a delete is swallowed, so one failure doesn't stop the
            // rest of the cleanup.
            foreach (var path in _connectedPaths)
            {
                try
                {
                    _networkShareMapper.UnmapNetworkPath(path);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }

            _connectedPaths.Clear();
            foreach (var shareName in _createdShares)
            {
                try
                {
                    _wmiWrapper.DeleteShare(shareName);
                }
                catch (WmiException)
                {
                }
            }

            // Both lists end up empty, so a second Dispose does nothing.
            _createdShares.Clear();
        }
    }
}
