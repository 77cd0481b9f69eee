/*
 * Wraps a given resource manager so that lookups of missing resources return null instead of
 * throwing.
 */
using System.Resources;
using Replay.Core.Contracts.Events;

namespace Replay.Core.Implementation.Events
{
    public class ResourceManagerWrapperFactory : IResourceManagerWrapperFactory
    {
        public IResourceManagerWrapper CreateResourceManagerWrapper(ResourceManager resourceManager)
        {
            return new ResourceManagerWrapper(resourceManager);
        }
    }
}
