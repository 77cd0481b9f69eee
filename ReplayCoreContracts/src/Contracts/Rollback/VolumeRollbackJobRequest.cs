using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Rollback
{
    [DataContract]
    public class VolumeRollbackJobRequest
    {
    }
}
