/*
 * Declares a disposable handle that can also unregister a given collection of volume image id
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.GlobalSync
{
    public interface IUsedVolumeImageIdsDisposer : IDisposable
    {
        void Unregister(ICollection<string> volumeImageIds);
    }
}
