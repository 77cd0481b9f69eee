/*
 * Lists what a backup check can cover. Members take implicit values 0, 1 and 2, so SegmentIndex
 * and Checksum combine as distinct flag bits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Checks
{
    [DataContract(Name = "checkBackupTargets", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum CheckBackupTargets
    {
        [EnumMember]
        None,

        [EnumMember]
        SegmentIndex,

        [EnumMember]
        Checksum
    }
}
