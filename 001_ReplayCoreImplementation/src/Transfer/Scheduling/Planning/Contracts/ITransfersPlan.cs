/*
 * Enumerates planned DateTime values through MoveNext and Current, with Info saying what the plan
 * does.
 */
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Transfer.Scheduling.Planning.Contracts
{
    public interface ITransfersPlan : IEnumerator<DateTime>
    {
        ITransfersPlanInfo Info { get; }
    }
}
