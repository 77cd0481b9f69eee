/*
 * A list of address book entries under a collection data contract, so each item serializes as an
 * addressBookEntry element. The second constructor copies any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "addressBookEntryCollection", ItemName = "addressBookEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddressBookEntryCollection : List<AddressBookEntry>
    {
        public AddressBookEntryCollection()
        {
        }

        public AddressBookEntryCollection(IEnumerable<AddressBookEntry> items)
            : base(items)
        {
        }
    }
}
