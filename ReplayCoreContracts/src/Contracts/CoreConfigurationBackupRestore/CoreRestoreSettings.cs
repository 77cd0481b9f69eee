using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Repositories;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Contracts.CoreConfigurationBackupRestore
{
    /// <summary>
    /// What to restore the Core's configuration from, and which repositories to bring back with it.
    /// </summary>
    [DataContract]
    public class CoreRestoreSettings
    {
        [DataMember]
        public ConfigurationBackupLocation BackupLocation { get; set; }

        [DataMember]
        public RepositoryConfigurations Configurations { get; set; }
    }
}
