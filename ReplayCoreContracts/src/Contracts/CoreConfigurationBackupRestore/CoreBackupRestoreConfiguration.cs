using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.CoreConfigurationBackupRestore
{
    /// <summary>
    /// The stored configuration of the Core's configuration backup and restore service.
    /// </summary>
    [DataContract]
    public class CoreBackupRestoreConfiguration
    {
    }
}
