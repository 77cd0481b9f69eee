namespace Replay.Common.Contracts.WmiApi.Services
{
    /// <summary>
    /// The Windows services of a machine, through WMI (Win32_Service).
    /// </summary>
    public interface IWmiServices
    {
        /// <summary>The service of that name, or null when it does not exist.</summary>
        ServiceInfo GetServiceInfo(string serviceName);

        bool IsServiceExist(string serviceName);

        void StartService(string serviceName, bool waitForState);

        void StopService(string serviceName, bool waitForState);

        void CreateService(string serviceName, string displayName, string pathName, bool interactWithDesktop);

        void DeleteService(string serviceName, bool stopBeforeDelete);
    }
}
