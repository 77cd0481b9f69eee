using System.Collections.Generic;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public interface IRepositoryServiceValidationHelper
    {
        void VerifyNetworkCredentials(RepositoryFilesSpecification filesSpecification);

        void VerifyNetworkCredentials(string path, string userName, string password);

        void VerifyNetworkRepositoryFilesSpecification(ICollection<RepositoryFileSpecification> fileSpecifications);
    }
}
