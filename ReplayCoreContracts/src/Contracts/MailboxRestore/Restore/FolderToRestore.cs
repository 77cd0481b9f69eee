using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    /// <summary>
    /// A folder of a mailbox to restore: with its content or only itself, and wholly or only the items chosen.
    /// </summary>
    [DataContract(Name = "folderToRestore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FolderToRestore
    {
        [DataMember(Name = "folderId")]
        public string FolderId { get; set; }

        [DataMember(Name = "restoreContent")]
        public bool RestoreContent { get; set; }

        [DataMember(Name = "restorePartially")]
        public bool RestorePartially { get; set; }
    }
}
