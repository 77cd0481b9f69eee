using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling
{
    /// <summary>
    /// Reads whether Windows Server Backup is installed, reports its last job and current schedule,
    /// and creates the scheduled backup task from a configuration.
    /// </summary>
    public interface IWindowsBackupTaskSchedulerService
    {
        /// <summary>
        /// Raised with a flag and a text when the backup configuration changes.
        /// </summary>
        event Action<bool, string> WindowsBackupConfigurationChangedCallback;

        WindowsServerBackupFeatureDetails GetWindowsServerBackupFeatureDetails();

        WindowsBackupJob GetLastBackupJob();

        WindowsBackupSchedulingConfiguration GetSchedulingConfiguration();

        void CreateBackupTask(WindowsBackupSchedulingConfiguration configuration);
    }
}
