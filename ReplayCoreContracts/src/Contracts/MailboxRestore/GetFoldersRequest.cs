/*
 * Names the mailbox whose folders GetFolders lists: the id of an open database, and a mailbox
 * number as MrMailbox carries it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [DataContract(Name = "getFoldersRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GetFoldersRequest
    {
        [DataMember(Name = "databaseId")]
        public Guid DatabaseId { get; set; }

        [DataMember(Name = "mailboxNumber")]
        public long MailboxNumber { get; set; }
    }
}
