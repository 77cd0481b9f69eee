using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// What a scheduled Windows backup writes. It names the target volume, whether it is a
    /// bare-metal or system-state backup, and which extra volumes to include.
    /// </summary>
    [DataContract(Name = "windowsBackupConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsBackupConfiguration
    {
        [DataMember(Name = "targetBackupVolume")]
        public string TargetBackupVolume { get; set; }

        [DataMember(Name = "isBmrBackup")]
        public bool IsBmrBackup { get; set; }

        [DataMember(Name = "isSystemState")]
        public bool IsSystemState { get; set; }

        /// <summary>
        /// Can be null after deserialization when the sender leaves it out.
        /// </summary>
        [DataMember(Name = "additionalVolumesToInclude")]
        public List<string> AdditionalVolumesToInclude { get; set; }
    }
}
