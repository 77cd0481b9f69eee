using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// What a queued RPFS file holds.
    /// </summary>
    public enum RpfsFileType
    {
        FileVersion = 0,
        Index = 1,
        CustomMetadata = 2
    }
}
