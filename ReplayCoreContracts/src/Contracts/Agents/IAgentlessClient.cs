using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Core.Contracts.Agents
{
    /// <summary>
    /// The client of a machine protected without an agent (a virtual machine reached through its
    /// hypervisor): its own software is reached over WMI.
    /// </summary>
    public interface IAgentlessClient
    {
        /// <summary>
        /// A WMI connection to the machine over the first of its addresses that answers, with the given credentials.
        /// </summary>
        IWmiWrapper GetDefaultWmiWrapper(BaseCredentials defaultCredentials);
    }
}
