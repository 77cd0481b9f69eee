/*
 * Checks that a repository's recovery point file system can be verified and, if it cannot, reports
 * the repository's name and current status.
 */
namespace Replay.Core.Implementation.Repositories
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using Replay.Core.Contracts.Repositories;

    public class RepositoryStateChecker : IRepositoryStateChecker
    {
        private readonly IRepositoriesProvider _repositoriesProvider;

        public RepositoryStateChecker(IRepositoriesProvider repositoriesProvider)
        {
            _repositoriesProvider = repositoriesProvider;
        }

        public void ValidateRepositoryAvailable(Guid repositoryId)
        {
            // An unknown id fails at this lookup, outside the try block, so it does not produce
            // the status message.
            var repository = ((IReadOnlyDictionary<Guid, IRepository>)_repositoriesProvider.AllRepositories)[repositoryId];

            try
            {
                repository.VerifyRecoveryPointsFileSystem();
            }
            catch
            {
                // Any exception from verification, whatever its type, is replaced by this
                // InvalidOperationException.
                var exception = new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Operation cannot be executed since repository '{0}' has state '{1}'", repository.Name, repository.Status));
                throw exception;
            }
        }
    }
}
