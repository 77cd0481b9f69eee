using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Licensing;

namespace Replay.Core.Implementation.Licensing
{
    /// <summary>
    /// Builds the data that the heartbeat sends to the licence portal.
    /// </summary>
    public interface IHeartbeatBuilder
    {
        CorePhoneHomeData BuildCorePhoneHomeData(LicenseConfiguration configuration, ProductType productType);

        AgentPhoneHomeData BuildAgentPhoneHomeData(LicenseConfiguration configuration, IAgent agent);

        HypervisorPhoneHomeData BuildHypervisorPhoneHomeData(IAgent agent);
    }
}
