using System;
using System.ServiceModel;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor;

namespace Replay.Core.Implementation.Licensing
{
	/// <summary>
	/// Declares interface of phone home client.
	/// Phone home client is an entry point of all core API commands regarding phone home.
	/// </summary>
	public interface IPhoneHomeClient
	{
	    #region Properties

		/// <summary>
		/// Gets the state of phone home client.
		/// </summary>
		CommunicationState State { get; }

		/// <summary>
		/// Gets the name of the current phone home server endpoint.
		/// </summary>
	    Uri BaseUri { get; }

	    #endregion

        #region methods

	    /// <summary>
	    /// The client follows the WCF communication state exposed by State, so it is opened before
	    /// remote calls.
	    /// </summary>
	    void Open();

	    /// <summary>
	    /// Closing moves State out of Opened; further calls then need a new client from the
	    /// factory.
	    /// </summary>
	    void Close();

	    /// <summary>
	    /// Sends core and agent data for a group key and returns the portal's heartbeat result.
	    /// </summary>
	    HeartBeatResult Heartbeat(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData);

	    /// <summary>
	    /// Same as Heartbeat, but also sends hypervisor data to the portal.
	    /// </summary>
	    HeartBeatResult HeartbeatV7(string groupKey, CorePhoneHomeData coreData, AgentPhoneHomeData[] agentsData, HypervisorPhoneHomeData[] hypervisorsData);

	    AddLicenseNumbersResult AddApplianceLicenseNumber(string email, string licenseNumber);

	    AddLicenseNumbersResult AttachAdditionalLicense(string key, LicenseNumbersData licenseNumbersData);

		/// <summary>
		/// Validates the group key against the portal for the given core data.
		/// </summary>
		void ValidateGroupKey(string groupKey, CorePhoneHomeData coreData);

		/// <summary>
		/// Asks the portal for the full key that matches a token.
		/// </summary>
		string GetFullKeyByToken(string token);

        #endregion
    }
}
