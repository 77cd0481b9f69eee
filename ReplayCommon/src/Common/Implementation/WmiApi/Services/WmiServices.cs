namespace Replay.Common.Implementation.WmiApi.Services
{
    using System.Threading;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Common.Contracts.WmiApi.Services;

    /// <summary>
    /// The services and processes of a machine through its WMI connection.
    /// </summary>
    public class WmiServices : IWmiServices
    {
        private readonly IWmiWrapper _wmi;

        public WmiServices(IWmiWrapper wmi)
        {
            _wmi = wmi;
        }

        /// <summary>
        /// Starts the creation of the folder on the machine; returns the id of the process that creates it (0: none started).
        /// </summary>
        public uint CreateFolder(string parentPath, string folderName)
        {
            return _wmi.CreateFolder(parentPath, folderName);
        }

        public void WaitProcess(uint processId, CancellationToken cancellationToken)
        {
            _wmi.WaitProcess(processId, cancellationToken);
        }

        public ServiceInfo GetServiceInfo(string serviceName)
        {
            return _wmi.GetServiceInfo(serviceName);
        }

        public bool IsServiceExist(string serviceName)
        {
            return _wmi.IsServiceExist(serviceName);
        }

        public void StartService(string serviceName, bool waitForState)
        {
            _wmi.StartService(serviceName, waitForState);
        }

        public void StopService(string serviceName, bool waitForState)
        {
            _wmi.StopService(serviceName, waitForState);
        }

        public void CreateService(string serviceName, string displayName, string pathName, bool interactWithDesktop)
        {
            _wmi.CreateService(serviceName, displayName, pathName, interactWithDesktop);
        }

        public void DeleteService(string serviceName, bool stopBeforeDelete)
        {
            _wmi.DeleteService(serviceName, stopBeforeDelete);
        }
    }
}
