/*
 * A mailbox of an open database, known only by its number, which GetFoldersRequest passes back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "mrMailbox", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrMailbox
    {
        [DataMember(Name = "mailboxNumber")]
        public long MailboxNumber { get; set; }
    }
}
