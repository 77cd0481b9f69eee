using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    /// <summary>
    /// The stored settings of the Core configuration backup service.
    /// </summary>
    [Serializable]
    [DataContract(Name = "coreBackupRestoreConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreBackupRestoreConfiguration
    {
    }
}
