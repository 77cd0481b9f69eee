// Stand-in for the scheduling of Windows Server Backup on the appliance (the Windows feature, its backup jobs and the
// scheduled task that runs them). Windows Server Backup can't be had here: the feature is not installed, there is no last
// backup job and no schedule, a backup task can't be created, and the configuration never changes.
namespace Replay.Common.Implementation.OperatingSystem.WindowsBackupScheduling
{
    using System;
    using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
    using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;

    public class WindowsBackupTaskSchedulerService : IWindowsBackupTaskSchedulerService
    {
        public event Action<bool, string> WindowsBackupConfigurationChangedCallback
        {
            add { }
            remove { }
        }

        public WindowsServerBackupFeatureDetails GetWindowsServerBackupFeatureDetails()
        {
            return new WindowsServerBackupFeatureDetails { Status = WindowsServerBackupFeatureInstallationStatus.NotInstalled };
        }

        public WindowsBackupJob GetLastBackupJob()
        {
            return null;
        }

        public WindowsBackupSchedulingConfiguration GetSchedulingConfiguration()
        {
            return null;
        }

        public void CreateBackupTask(WindowsBackupSchedulingConfiguration configuration)
        {
            throw new InvalidOperationException("A Windows Server Backup task can't be created: Windows Server Backup is not installed");
        }
    }
}
