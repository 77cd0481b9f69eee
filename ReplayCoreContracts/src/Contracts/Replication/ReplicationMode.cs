using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Flags]
    public enum ReplicationMode
    {
        Automatic = 0,
        Old = 1,
        O3EOriginal = 2,
        O3EDirect = 4,
        OnlyReplicateUnreplicated = 8,
        FileReplication = 16
    }
}
