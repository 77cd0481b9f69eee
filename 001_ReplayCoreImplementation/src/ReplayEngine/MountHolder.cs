/*
 * Holds one shared volume image mount (its request, read-only or writable mount, capacity and
 * flags) and releases it through the shared mount registry. Dispose asks the registry to drop one
 * reference to the request. Only when that was the last reference does it take the free-mount
 * callback out atomically and invoke it with this holder.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.RecoveryPoints;

namespace Replay.Core.Implementation.ReplayEngine
{
    public sealed class MountHolder : IDisposable
    {
        private readonly ISharedMountRegistry _registry;
        private Action<MountHolder> _freeMountAction;

        public MountHolder(ISharedMountRegistry registry)
        {
            _registry = registry;
        }

        public MountRequest MountRequest { get; set; }
        public IVolumeImageReadOnlyMount ReadOnlyMount { get; set; }
        public IVolumeImageWritableMount WritableMount { get; set; }
        public ulong ActualCapacity { get; set; }
        public MountFlags MountFlags { get; set; }

        /// <summary>
        /// If this is never set, Dispose still unregisters but frees nothing.
        /// </summary>
        public void SetFreeMountAction(Action<MountHolder> freeMountAction)
        {
            _freeMountAction = freeMountAction;
        }

        public void Dispose()
        {
            if(_registry.Unregister(MountRequest))
            {
                // Swapping the callback to null means a repeated Dispose cannot invoke it again,
                // even though Unregister also returns true for a request it no longer knows.
                var freeMountAction = Interlocked.CompareExchange(ref _freeMountAction, null, _freeMountAction);
                freeMountAction?.Invoke(this);
            }
        }
    }
}
