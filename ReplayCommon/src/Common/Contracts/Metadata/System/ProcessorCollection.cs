/*
 * A serializable list of Processor entries. The second constructor copies the given sequence, and
 * List's constructor rejects null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.System
{
    [CollectionDataContract(Name = "processorCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProcessorCollection : List<Processor>
    {
        public ProcessorCollection()
        {
        }

        public ProcessorCollection(IEnumerable<Processor> items)
            : base(items)
        {
        }
    }
}
