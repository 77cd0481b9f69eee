/*
 * A list of ServerInfo declared as a collection data contract, so it serializes as a collection
 * under the management API namespace.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    [CollectionDataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ServerInfoCollection : List<ServerInfo>
    {
        public ServerInfoCollection()
        {
        }

        public ServerInfoCollection(IEnumerable<ServerInfo> items)
            : base(items)
        {
        }
    }
}
