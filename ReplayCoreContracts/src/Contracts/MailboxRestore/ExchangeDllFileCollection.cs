/*
 * A list of library files, each serialized as an exchangeDllFile element. Because every item
 * carries its whole content, the message grows with each file added.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "exchangeDllFileCollection", ItemName = "exchangeDllFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeDllFileCollection : List<ExchangeDllFile>
    {
        public ExchangeDllFileCollection()
        {
        }

        public ExchangeDllFileCollection(IEnumerable<ExchangeDllFile> items)
            : base(items)
        {
        }
    }
}
