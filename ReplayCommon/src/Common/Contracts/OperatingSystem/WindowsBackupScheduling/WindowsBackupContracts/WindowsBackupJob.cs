using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The last Windows backup job. The times are nullable, so a missing start or end arrives as
    /// null rather than DateTime.MinValue.
    /// </summary>
    [DataContract(Name = "windowsBackupJob", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsBackupJob
    {
        [DataMember(Name = "startTime")]
        public DateTime? StartTime { get; set; }

        [DataMember(Name = "endTime")]
        public DateTime? EndTime { get; set; }

        [DataMember(Name = "errorDescription")]
        public string ErrorDescription { get; set; }
    }
}
