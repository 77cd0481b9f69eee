using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The install state of the Windows Server Backup feature. UnknownState is 0, so a value that
    /// is never set reads as unknown.
    /// </summary>
    [DataContract(Name = "windowsServerBackupFeatureInstallationStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum WindowsServerBackupFeatureInstallationStatus
    {
        [EnumMember]
        UnknownState,

        [EnumMember]
        NotInstalled,

        [EnumMember]
        Installed,

        [EnumMember]
        InstallPending,

        [EnumMember]
        RemovePending
    }
}
