using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Creates, opens, extends, reconfigures and deletes the Core's DVM repositories.
    /// </summary>
    public interface IDvmRepositoryService : IRepositoryService
    {
        RepositoryServiceConfiguration ReadConfiguration();

        void WriteConfiguration(RepositoryServiceConfiguration configuration);

        IDvmRepository CreateNewRepository(RepositorySpecification spec, ICollection<RepositoryFileSpecification> fileSpecifications);

        void AddExistentRepositories(RepositoryConfigurations repositoryConfigurations);

        void AppendFiles(IDvmRepository repo, ICollection<RepositoryFileSpecification> fileSpecifications);

        void SetRepositoryFileSpecification(Guid repositoryFileId, RepositoryFileSpecification spec);

        void UpdateRepositoriesDirectoriesPaths(Collection<RepositoryDirectory> directories, bool forceIfInvalidPath);

        void DeleteRepository(IDvmRepository repository);

        /// <summary>
        /// Writes the list of repositories into every data folder of every DVM repository.
        /// </summary>
        void WriteRepositoriesConfiguration();

        RepositoryDirectoriesValidationResult ReadRepositoriesFromBackupLocation(ConfigurationBackupLocation backupLocation);

        /// <summary>
        /// Opens the configured repositories again in the background (after a configuration restore), each with its maintenance job.
        /// </summary>
        Task StartMaintainingRepositories();
    }
}
