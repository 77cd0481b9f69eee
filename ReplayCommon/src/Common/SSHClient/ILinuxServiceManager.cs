namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The services (systemd or SysV init) of a remote Linux machine.
    /// </summary>
    public interface ILinuxServiceManager
    {
        bool CheckIfServiceInstalled(string serviceName, bool waitForServiceWorkingSpace = true);

        bool CheckIfServiceRunning(string serviceName, bool waitForServiceWorkingSpace = true);

        /// <summary>
        /// Starts the service; with waitForServiceWorkingSpace, waits until it runs.
        /// </summary>
        OperatingSystemCommandResult StartService(string serviceName, bool waitForServiceWorkingSpace = true);

        OperatingSystemCommandResult StopService(string serviceName, bool waitForServiceWorkingSpace = true);

        OperatingSystemCommandResult RestartService(string serviceName, bool waitForServiceWorkingSpace = true);
    }
}
