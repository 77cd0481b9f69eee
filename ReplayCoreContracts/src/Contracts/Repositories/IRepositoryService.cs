using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A repository service; its repositories are restored only when the restore names them.
    /// </summary>
    public interface IRepositoryService
    {
        void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer, RepositoryConfigurations repositoryConfigurations);
    }
}
