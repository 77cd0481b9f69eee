using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Agents.V2
{
    /// <summary>
    /// The index entries of a volume image, looked up in bulk by the negotiation of a restarted
    /// transfer.
    /// </summary>
    public interface IIndexEntriesBulkMap
    {
    }
}
