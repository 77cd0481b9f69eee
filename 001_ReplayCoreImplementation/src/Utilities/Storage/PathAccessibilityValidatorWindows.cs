/*
 * Checks that a Windows path is reachable and, when asked, writable, taking the network route when
 * the share mapper reports a network path. Network paths are authenticated with the stored
 * credentials, then checked for write permission through the share mapper. Local paths must
 * resolve to a volume or mount point and are checked through the IO facade. Failures surface as
 * PathUnreachableException or VolumeOrMountPointNotFoundException with localized messages.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System;

    using Replay.Common.Contracts.NetworkAccess;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.NetworkAccess;
    using Replay.Common.Implementation.Utilities.IOWrappers;
    using Replay.Localization.Base.Contracts;

    #endregion

    public sealed class PathAccessibilityValidatorWindows : IPathAccessibilityValidator {
        #region << Fields >> ...

        private readonly IMountPointSelectorService _mountPointSelectorService;
        private readonly IIOFacade _ioFacade;
        private readonly INetworkShareMapper _networkShareMapper;
        /// <summary>
        /// The credentials are used only on the network route.
        /// </summary>
        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// When true, a MultipleConnectionsException during authentication is tolerated and
        /// validation goes on.
        /// </summary>
        private readonly bool _ignoreMultipleConnections;

        #endregion

        #region Constructor(s) ...

        public PathAccessibilityValidatorWindows(IMountPointSelectorService mountPointSelectorService, IIOFacade ioFacade, INetworkShareMapper networkShareMapper, string userName, string password, bool ignoreMultipleConnections) {
            _mountPointSelectorService = mountPointSelectorService;
            _ioFacade = ioFacade;
            _networkShareMapper = networkShareMapper;
            _userName = userName;
            _password = password;
            _ignoreMultipleConnections = ignoreMultipleConnections;
        }

        #endregion

        #region << IPathAccessibilityValidator >> ...

        public void ValidatePathIsAccessible(string path, bool requestWriteAccess) {
            #region Assert ...

            // An empty path also throws ArgumentNullException.
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentNullException("path");
            }
            #endregion

            if (_networkShareMapper.IsNetworkPath(path)) {
                ValidateNetworkPath(path, requestWriteAccess);
            } else {
                ValidateLocalPath(path, requestWriteAccess);
            }
        }

        #endregion

        #region << Methods >> ...

        /// <summary>
        /// Authentication comes first; the write check runs only after it succeeds, or after a
        /// tolerated multiple-connections error.
        /// </summary>
        private void ValidateNetworkPath(string path, bool requestWriteAccess) {
            try {
                _networkShareMapper.AuthenticateNetworkPath(path, _userName, _password);
            } catch (MultipleConnectionsException ex) {
                if (!_ignoreMultipleConnections) {
                    var message = SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.FailedToMapNetworkPath, path, ex.Message);
                    throw new PathUnreachableException(message, ex);
                }
            } catch (Exception ex) {
                var message = SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.NetworkPathIsNotReachable, path);
                throw new PathUnreachableException(message, ex);
            }

            // Write permission is checked with the same credentials used to authenticate.
            if (requestWriteAccess && !_networkShareMapper.HasWritePermissions(path, _userName, _password)) {
                var message = SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.NoWritePermissionNetwork, path);
                throw new PathUnreachableException(message);
            }
        }

        private void ValidateLocalPath(string path, bool requestWriteAccess) {
            var mountPointForPath = _mountPointSelectorService.GetMountPointForPath(path, null);

            // A null or empty result means no volume or mount point was found for the path.
            if (string.IsNullOrEmpty(mountPointForPath)) {
                throw new VolumeOrMountPointNotFoundException(SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.VolumeOrMountPointNotFound, path));
            }

            // Write permission is checked on the path itself through the IO facade's directory
            // wrapper.
            if (requestWriteAccess && !_ioFacade.Directory.HasWritePermissions(path)) {
                var message = SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.NoWritePermissionLocal, path);
                throw new PathUnreachableException(message);
            }
        }

        #endregion
    }
}
