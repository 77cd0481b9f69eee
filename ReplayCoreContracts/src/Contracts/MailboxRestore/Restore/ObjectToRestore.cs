using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    /// <summary>
    /// What to restore from one opened database: every mailbox (no mailbox number), one mailbox, or some
    /// folders of one mailbox.
    /// </summary>
    [DataContract(Name = "objectToRestore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ObjectToRestore
    {
        [DataMember(Name = "databaseId")]
        public Guid DatabaseId { get; set; }

        [DataMember(Name = "mailboxNumber")]
        public long? MailboxNumber { get; set; }

        [DataMember(Name = "folders")]
        public FolderToRestoreCollection Folders { get; set; }
    }
}
