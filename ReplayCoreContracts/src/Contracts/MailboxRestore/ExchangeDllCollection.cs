/*
 * A list of Exchange library descriptions, each serialized as an exchangeDll element. The
 * required-library queries return it and CopyRequiredDlls takes it back.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.MailboxRestore
{
    [CollectionDataContract(Name = "exchangeDllCollection", ItemName = "exchangeDll", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExchangeDllCollection : List<ExchangeDll>
    {
        public ExchangeDllCollection()
        {
        }

        public ExchangeDllCollection(IEnumerable<ExchangeDll> items)
            : base(items)
        {
        }
    }
}
