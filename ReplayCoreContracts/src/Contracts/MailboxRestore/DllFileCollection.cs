using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "dllFileCollection", ItemName = "dllFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DllFileCollection : List<DllFile>
    {
        public DllFileCollection()
        {
        }

        public DllFileCollection(IEnumerable<DllFile> items)
            : base(items)
        {
        }
    }
}
