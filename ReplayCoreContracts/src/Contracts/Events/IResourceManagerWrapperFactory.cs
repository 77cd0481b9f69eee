/*
 * Wraps a .NET ResourceManager in an IResourceManagerWrapper.
 */
using System.Resources;

namespace Replay.Core.Contracts.Events
{
    public interface IResourceManagerWrapperFactory
    {
        IResourceManagerWrapper CreateResourceManagerWrapper(ResourceManager resourceManager);
    }
}
