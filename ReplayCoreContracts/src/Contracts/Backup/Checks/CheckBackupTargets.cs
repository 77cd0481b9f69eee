using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Checks
{
    [DataContract]
    public enum CheckBackupTargets
    {
        [EnumMember]
        SegmentIndex
    }
}
