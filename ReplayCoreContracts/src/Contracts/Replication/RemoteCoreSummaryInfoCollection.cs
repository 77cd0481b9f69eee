/*
 * List of RemoteCoreSummaryInfo serialized as a named collection, built empty or as a copy of a
 * given sequence. A null sequence makes the List constructor throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "remoteCoreSummaryInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteCoreSummaryInfoCollection : List<RemoteCoreSummaryInfo>
    {
        public RemoteCoreSummaryInfoCollection()
        {
        }

        public RemoteCoreSummaryInfoCollection(IEnumerable<RemoteCoreSummaryInfo> items)
            : base(items)
        {
        }

    }
}
