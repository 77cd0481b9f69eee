using System.ServiceModel;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor;

namespace GarneNor.LicensePortal.Security
{
    /// <summary>
    /// The phone home web service of the licence portal.
    /// </summary>
    [ServiceContract(Name = "IPhoneHome", Namespace = "http://tempuri.org/")]
    public interface IPhoneHome
    {
        [OperationContract]
        HeartBeatResult Heartbeat(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData);

        [OperationContract]
        HeartBeatResult HeartbeatV7(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData, HypervisorPhoneHomeData[] hypervisorsData);

        [OperationContract]
        string GetFullKeyByToken(string token);

        [OperationContract]
        AddLicenseNumbersResult AddApplianceLicenseNumber(string email, string licenseNumber);

        [OperationContract]
        AddLicenseNumbersResult AttachAdditionalLicense(string key, LicenseNumbersData licenseNumbersData);

        /// <summary>
        /// Fails (with a fault) when the portal does not accept the group key for the Core.
        /// </summary>
        [OperationContract]
        void ValidateGroupKey(string groupKey, CorePhoneHomeData coreData);
    }
}
