using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackupStorage
{
    [DataContract]
    public class BackupRepositoryConfiguration
    {
    }
}
