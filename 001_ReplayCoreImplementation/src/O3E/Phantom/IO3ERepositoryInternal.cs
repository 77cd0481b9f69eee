/*
 * Adds internal-only operations to the Phantom IO3ERepository: a settable Maintained flag, the
 * session, security info updates and deletion. It also covers dropping, including
 * UnsafeDropAllNativeConnectionsIfAny, and reinitializing native connections, plus creating and
 * deleting named temporary user marker files.
 */
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.O3E.Phantom
{
    internal interface IO3ERepositoryInternal : IO3ERepository
    {
        bool Maintained { get; set; } // needs to be internal, because it will have a mutator
        Common.O3E.Phantom.Contracts.Storage.IO3ESession Session { get; }

        void UpdateCoreSecurityInfo(O3ERepositoryCoreSecurityInfo securityInfo);
        void Delete(bool deleteContent, bool deleteContainers);
        void UnsafeDropAllNativeConnectionsIfAny();
        void DropAllNativeConnectionsIfAny();
        void ReinitializeAllNativeConnections();
        void CreateTempUserMarkerFile(string name);
        void DeleteTempUserMarkerFile(string name);
    }
}
