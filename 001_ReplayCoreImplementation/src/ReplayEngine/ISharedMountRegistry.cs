/*
 * Defines a registry of shared mounts keyed by MountRequest. GetOrMakeMount receives mountMaker
 * for building a MountHolder, and Unregister reports success through a bool.
 */
namespace Replay.Core.Implementation.ReplayEngine
{
    using System;

    public interface ISharedMountRegistry
    {
        MountHolder GetOrMakeMount(MountRequest mountRequest, Func<MountRequest, MountHolder> mountMaker);

        bool Unregister(MountRequest mountRequest);
    }
}
