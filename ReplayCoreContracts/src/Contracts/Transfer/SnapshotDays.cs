using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// Days of the week on which snapshots are taken; bit n stands for DayOfWeek n.
    /// </summary>
    [DataContract(Name = "snapshotDays", Namespace = "http://ralridor.com/management/api/2010/05")]
    [Flags]
    public enum SnapshotDays
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Sunday = 1,

        [EnumMember]
        Monday = 2,

        [EnumMember]
        Tuesday = 4,

        [EnumMember]
        Wednesday = 8,

        [EnumMember]
        Thursday = 16,

        [EnumMember]
        Friday = 32,

        [EnumMember]
        Saturday = 64
    }
}
