/*
 * Builds a metadata caching service for one repository from its id and server path, passing null
 * as the constructor's last argument.
 */
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.O3E.MetadataCaching;

namespace Replay.Core.Implementation.O3E.MetadataCaching
{
    public class O3EMetadataCachingServiceFactory : IO3EMetadataCachingServiceFactory
    {
        public IO3EMetadataCachingService Create(string repositoryId, O3ERepositoryPath repositoryPath)
        {
            return new O3EMetadataCachingService(repositoryId, repositoryPath, null);
        }
    }
}
