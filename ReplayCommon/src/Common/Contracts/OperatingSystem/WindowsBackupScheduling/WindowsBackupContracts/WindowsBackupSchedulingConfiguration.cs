using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The schedule handed to CreateBackupTask and returned by GetSchedulingConfiguration. It pairs
    /// a time and a default marker with what to back up.
    /// </summary>
    [DataContract(Name = "windowsBackupSchedulingConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsBackupSchedulingConfiguration
    {
        [DataMember(Name = "isDefaultConfiguration")]
        public bool IsDefaultConfiguration { get; set; }

        [DataMember(Name = "backupDateTimeUtc")]
        public DateTime BackupDateTimeUtc { get; set; }

        [DataMember(Name = "backupConfiguration")]
        public WindowsBackupConfiguration BackupConfiguration { get; set; }
    }
}
