/*
 * A list of folders to restore, serialized under the name foldersToRestore, with each item as a
 * folderToRestore element. The second constructor copies any sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [CollectionDataContract(Name = "foldersToRestore", ItemName = "folderToRestore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FolderToRestoreCollection : List<FolderToRestore>
    {
        public FolderToRestoreCollection()
        {
        }

        public FolderToRestoreCollection(IEnumerable<FolderToRestore> items)
            : base(items)
        {
        }
    }
}
