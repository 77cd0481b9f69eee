/*
 * Creates path accessibility validators for Windows or Linux targets. The mount point selector, IO
 * facade and network share mapper given to the constructor go into every Windows validator,
 * together with per-call credentials and the multiple-connections flag. Linux validators get only
 * SSH session parameters.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.NetworkAccess;
    using Replay.Common.Implementation.Utilities.IOWrappers;
    using Replay.Common.SSHClient;

    #endregion

    public sealed class PathAccessibilityValidatorFactory : IPathAccessibilityValidatorFactory  {
        #region Fields ...

        private readonly IMountPointSelectorService _mountPointSelectorService;
        private readonly IIOFacade _ioFacade;
        private readonly INetworkShareMapper _networkShareMapper;

        #endregion

        #region Constructor(s) ...

        public PathAccessibilityValidatorFactory(IMountPointSelectorService mountPointSelectorService, IIOFacade ioFacade, INetworkShareMapper networkShareMapper) {
            _mountPointSelectorService = mountPointSelectorService;
            _ioFacade = ioFacade;
            _networkShareMapper = networkShareMapper;
        }

        #endregion

        #region << IPathAccessibilityValidatorFactory >> ...

        /// <summary>
        /// The user name and password are used only when the validator checks a network path. A
        /// true ignoreMultipleConnections lets validation go on past a MultipleConnectionsException
        /// during authentication.
        /// </summary>
        public IPathAccessibilityValidator CreateWindowsValidator(string userName, string password, bool ignoreMultipleConnections) {
            return new PathAccessibilityValidatorWindows(_mountPointSelectorService, _ioFacade, _networkShareMapper, userName, password, ignoreMultipleConnections);
        }

        /// <summary>
        /// Each call returns a new validator that opens its own SSH session on every validation.
        /// </summary>
        public IPathAccessibilityValidator CreateLinuxSshValidator(SshSessionParameters sshSessionParameters) {
            return new PathAccessibilityValidatorLinuxSsh(sshSessionParameters);
        }

        #endregion
    }
}
