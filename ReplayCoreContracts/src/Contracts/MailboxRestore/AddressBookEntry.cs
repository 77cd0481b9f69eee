/*
 * An address book entry as the management API carries it. It is listed by GetGlobalAddressBook and
 * used as the UserInfo of a restore request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "addressBookEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AddressBookEntry
    {
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName { get; set; }
    }
}
