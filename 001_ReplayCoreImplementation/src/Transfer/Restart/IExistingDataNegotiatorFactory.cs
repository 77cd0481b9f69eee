/*
 * Creates an existing-data negotiator from a read-only raw mount, a bulk map of index entries and
 * a caller-supplied function that turns one Stream into another.
 */
using System;
using System.IO;

using Replay.Core.Contracts.Agents.V2;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

namespace Replay.Core.Implementation.Transfer.Restart
{
    public interface IExistingDataNegotiatorFactory
    {
        IExistingDataNegotiator Create(IImplementationDependentReadOnlyRawMount mount, IIndexEntriesBulkMap entriesBulkMap, Func<Stream, Stream> getHashStream);
    }
}
