/*
 * A list of PST files serialized under the name pstFiles, with each item as a pstFile element.
 * MapiProfile holds one to list a profile's files.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "pstFiles", ItemName = "pstFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PstFileCollection : List<PstFile>
    {
        public PstFileCollection()
        {
        }

        public PstFileCollection(IEnumerable<PstFile> items)
            : base(items)
        {
        }
    }
}
