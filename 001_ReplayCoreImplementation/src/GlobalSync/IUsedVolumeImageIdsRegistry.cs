/*
 * Registers volume image ids and returns an IUsedVolumeImageIdsDisposer. RegisterOrWait takes a
 * cancellation token, while RegisterOrThrow does not.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Core.Implementation.GlobalSync
{
    public interface IUsedVolumeImageIdsRegistry : IDisposable
    {
        IUsedVolumeImageIdsDisposer RegisterOrWait(ICollection<string> imageIdsToRegister,
            CancellationToken cancellationToken);
        IUsedVolumeImageIdsDisposer RegisterOrThrow(ICollection<string> imageIdsToRegister);
    }
}
