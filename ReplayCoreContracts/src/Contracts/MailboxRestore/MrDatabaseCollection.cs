/*
 * A list of database records, each serialized as an mrDatabase element. GetOpenDatabases returns
 * it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "mrDatabaseCollection", ItemName = "mrDatabase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrDatabaseCollection : List<MrDatabase>
    {
        public MrDatabaseCollection()
        {
        }

        public MrDatabaseCollection(IEnumerable<MrDatabase> items)
            : base(items)
        {
        }
    }
}
