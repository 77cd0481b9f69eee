/*
 * Builds a free-space retriever for a Linux target over SSH, for the local Windows API, or for an
 * ESXi datastore. The Win32 and vSphere services given to the constructor are shared by every
 * retriever it creates. SSH parameters and ESX server details come with each call.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.SSHClient;
    using Replay.Core.Contracts.VSphere;

    #endregion

    public sealed class FreeSpaceRetrieverFactory : IFreeSpaceRetrieverFactory {
        #region << Fields >> ...

        private readonly IWin32 _win32;
        private readonly IVSphereService _vsphereService;

        #endregion

        #region Constructor(s) ...

        public FreeSpaceRetrieverFactory(IWin32 win32, IVSphereService vsphereService) {
            _win32 = win32;
            _vsphereService = vsphereService;
        }

        #endregion

        #region << IFreeSpaceRetrieverFactory >> ...

        /// <summary>
        /// Each call returns a new retriever that keeps the given SSH parameters for its queries.
        /// </summary>
        public IFreeSpaceRetriever CreateLinuxSshRetriever(SshSessionParameters sshSessionParameters) {
            return new FreeSpaceRetrieverLinuxSsh(sshSessionParameters);
        }

        public IFreeSpaceRetriever CreateWinApiRetriever() {
            return new FreeSpaceRetrieverWinApi(_win32);
        }

        public IFreeSpaceRetriever CreateEsxiRetriever(EsxServerFreeSpaceRetrievalInfo serverInfo) {
            return new FreeSpaceRetrieverEsxi(_vsphereService, serverInfo);
        }

        #endregion
    }
}
