using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// Wraps the installation state of the Windows Server Backup feature for the data contract.
    /// </summary>
    [DataContract(Name = "windowsServerBackupFeatureDetails", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsServerBackupFeatureDetails
    {
        [DataMember(Name = "status")]
        public WindowsServerBackupFeatureInstallationStatus Status { get; set; }
    }
}
