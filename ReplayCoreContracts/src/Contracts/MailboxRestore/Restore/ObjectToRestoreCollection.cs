/*
 * A list of ObjectToRestore items that serializes as objectToRestoreCollection, with one
 * objectToRestore element per item.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [CollectionDataContract(Name = "objectToRestoreCollection", ItemName = "objectToRestore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ObjectToRestoreCollection : List<ObjectToRestore>
    {
        public ObjectToRestoreCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list.
        /// </summary>
        public ObjectToRestoreCollection(IEnumerable<ObjectToRestore> items)
            : base(items)
        {
        }
    }
}
