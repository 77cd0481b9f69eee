/*
 * Makes a folder-share object for one Hyper-V host from its name, account and WMI wrapper.
 */
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVRemoteLocationShareFactory
    {
        IHyperVRemoteLocationShare Create(string hostName, string userName, string password, IWmiWrapper wmiWrapper);
    }
}
