/*
 * A list of MAPI profiles, each serialized as a mapiProfile element. GetMapiProfiles returns it
 * for one restore session.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "mapiProfileCollection", ItemName = "mapiProfile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MapiProfileCollection : List<MapiProfile>
    {
        public MapiProfileCollection()
        {
        }

        public MapiProfileCollection(IEnumerable<MapiProfile> items)
            : base(items)
        {
        }
    }
}
