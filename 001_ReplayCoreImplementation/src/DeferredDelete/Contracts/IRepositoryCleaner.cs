/*
 * Queues file versions for deferred deletion, returns a snapshot of the current queue, starts
 * deleting items from a persistent queue and stops the instance. TryTake pulls the next version,
 * waiting up to a timeout in milliseconds and honouring a cancellation token, and reports through
 * its bool whether it got one.
 */
using Replay.Core.Implementation.RecoveryPoints;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Replay.Core.Implementation.DeferredDelete.Contracts
{
  public interface IRepositoryCleaner
  {
    void EnqueueForDelete(IFileVersionInternal version);

    void StopInstance();

    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Gets a snapshot")]
    IEnumerable<IFileVersionInternal> GetCurrentQueueSnapshot();

    void StartDeleteItemsFormPersistentQueue();

    [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#", Justification = "Need this implementation.")]
    bool TryTake(out IFileVersionInternal fileVersionInternal, Int32 millisecondsTimeout, CancellationToken cancellationToken);
  }
}
