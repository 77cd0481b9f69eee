using System;
using System.Runtime.Serialization;

namespace MailboxRestore.Contracts.Restore
{
    /// <summary>
    /// A mailbox user of the global address book of a MAPI profile.
    /// </summary>
    [DataContract(Name = "AddressBookMailbox", Namespace = "http://schemas.datacontract.org/2004/07/MailboxRestore.Contracts.Restore")]
    public class AddressBookMailbox
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string UserDistinguishedName { get; set; }
    }
}
