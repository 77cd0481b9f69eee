/*
 * Declares the checks made on repository settings. They cover network credentials (from a files
 * specification or from path, user and password), local and network file specifications, directory
 * paths including UNC paths, and the dedupe cache paths of a service configuration.
 */
using System.Collections.Generic;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public interface IRepositoryServiceValidationHelper
    {
        void VerifyNetworkCredentials(RepositoryFilesSpecification filesSpecification);

        void VerifyNetworkCredentials(string path, string userName, string password);

        void VerifyNetworkRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications);

        void VerifyLocalRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications);

        void ValidateDirectoriesForUncPaths(IEnumerable<RepositoryDirectory> directories);

        IEnumerable<RepositoryDirectory> GetDirectoriesWithInvalidPaths(IEnumerable<RepositoryDirectory> directories);

        /// <summary>
        /// Both optional flags default to false, so a caller that wants UNC mapping or a thrown
        /// error must pass true.
        /// </summary>
        bool IsDirectoryForRepositoryValid(RepositoryDirectory directory, bool mapUncPath = false, bool throwException = false);

        void ValidateDedupeCachePathsConfiguration(RepositoryServiceConfiguration configuration);
    }
}
