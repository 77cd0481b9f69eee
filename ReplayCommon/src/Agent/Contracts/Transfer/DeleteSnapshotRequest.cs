using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract]
    public class DeleteSnapshotRequest
    {
    }
}
