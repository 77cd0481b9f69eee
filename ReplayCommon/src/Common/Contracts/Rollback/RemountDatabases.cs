using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract]
    public class RemountDatabases
    {
    }
}
