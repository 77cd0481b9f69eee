/*
 * List of RemoteAgentRecoveryPointsInfo serialized as a named collection. One constructor starts
 * it empty and the other copies a given sequence; a null sequence makes List throw
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [CollectionDataContract(Name = "remoteAgentRecoveryPointsInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteAgentRecoveryPointsInfoCollection : List<RemoteAgentRecoveryPointsInfo>
    {
        public RemoteAgentRecoveryPointsInfoCollection()
        {
        }

        public RemoteAgentRecoveryPointsInfoCollection(IEnumerable<RemoteAgentRecoveryPointsInfo> items)
            : base(items)
        {
        }

    }
}
