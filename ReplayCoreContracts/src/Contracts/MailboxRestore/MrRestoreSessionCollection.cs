/*
 * A list of restore sessions, each serialized as an mrRestoreSession element. GetRestoreSessions
 * returns it, and the second constructor copies any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "mrRestoreSessionCollection", ItemName = "mrRestoreSession", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrRestoreSessionCollection : List<MrRestoreSession>
    {
        public MrRestoreSessionCollection()
        {
        }

        public MrRestoreSessionCollection(IEnumerable<MrRestoreSession> items)
            : base(items)
        {
        }
    }
}
