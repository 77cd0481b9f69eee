using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// How far the deletion of a queued RPFS file got; kept in the persistent queue so that a
    /// restart goes on where it stopped.
    /// </summary>
    public enum DeleteQueueProcessingState
    {
        ToBeProcessed = 0,
        ProcessingStarted = 1,
        FileDeletionStarted = 2,
        DeletedCompletely = 3
    }
}
