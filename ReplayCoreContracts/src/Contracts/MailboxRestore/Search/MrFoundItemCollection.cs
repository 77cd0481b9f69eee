/*
 * A list of MrFoundItem that serializes as mrFoundItemCollection, with one mrFoundItem element per
 * item.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Search
{
    [CollectionDataContract(Name = "mrFoundItemCollection", ItemName = "mrFoundItem", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrFoundItemCollection : List<MrFoundItem>
    {
        public MrFoundItemCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list.
        /// </summary>
        public MrFoundItemCollection(IEnumerable<MrFoundItem> items)
            : base(items)
        {
        }
    }
}
