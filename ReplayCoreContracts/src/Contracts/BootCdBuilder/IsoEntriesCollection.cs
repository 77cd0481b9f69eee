/*
 * Collection of IsoEntry items serialized as isoEntries with isoEntry elements. The list
 * constructor wraps the given list, so later changes to that list show through.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BootCdBuilder
{
    [CollectionDataContract(Name = "isoEntries", ItemName = "isoEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IsoEntriesCollection : Collection<IsoEntry>
    {
        public IsoEntriesCollection()
        {
        }

        public IsoEntriesCollection(IList<IsoEntry> list)
            : base(list)
        {
        }
    }
}
