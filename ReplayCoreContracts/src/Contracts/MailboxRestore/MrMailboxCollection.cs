/*
 * A list of mailboxes, each serialized as an mrMailbox element. GetMailboxes returns it for one
 * database.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "mrMailboxCollection", ItemName = "mrMailbox", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrMailboxCollection : List<MrMailbox>
    {
        public MrMailboxCollection()
        {
        }

        public MrMailboxCollection(IEnumerable<MrMailbox> items)
            : base(items)
        {
        }
    }
}
