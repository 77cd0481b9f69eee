using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Backup.Writer
{
    [DataContract]
    public enum WriteStatus
    {
    }
}
