/*
 * Declares two separate operations on one IFileVersionInternal: marking it uncommitted and
 * removing it from metadata.
 */
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
    public interface IFileVersionDeleteHelper
    {
        void MarkFileVersionUncommitted(IFileVersionInternal version);
        void RemoveVersionFromMetadata(IFileVersionInternal version);
    }
}
