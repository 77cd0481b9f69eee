/*
 * Builds HyperVRemoteLocationShare objects that all use the one network share mapper given at
 * construction; the host, account and WMI wrapper come with each call. A null mapper is passed on
 * as it is, which gives shares that are created but never authenticated or unmapped.
 */
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.NetworkAccess;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVRemoteLocationShareFactory : IHyperVRemoteLocationShareFactory
    {
        private readonly INetworkShareMapper _networkShareMapper;

        public HyperVRemoteLocationShareFactory(INetworkShareMapper networkShareMapper)
        {
            _networkShareMapper = networkShareMapper;
        }

        public IHyperVRemoteLocationShare Create(string hostName, string userName, string password, IWmiWrapper wmiWrapper)
        {
            return new HyperVRemoteLocationShare(hostName, userName, password, wmiWrapper, _networkShareMapper);
        }
    }
}
