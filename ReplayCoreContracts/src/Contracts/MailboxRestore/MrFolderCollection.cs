/*
 * A list of folders, each serialized as an mrFolder element. GetFolders returns it as the top
 * level of the tree.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "mrFolderCollection", ItemName = "mrFolder", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MrFolderCollection : List<MrFolder>
    {
        public MrFolderCollection()
        {
        }

        public MrFolderCollection(IEnumerable<MrFolder> items)
            : base(items)
        {
        }
    }
}
