/*
 * A list of IP address entries serialized as a named collection contract; the second constructor
 * copies the given entries into a new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.CoreCallback
{
    [CollectionDataContract(Name = "ipAddressEntryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IPAddressEntryCollection : List<IPAddressEntry>
    {
        public IPAddressEntryCollection() { }

        public IPAddressEntryCollection(IEnumerable<IPAddressEntry> collection) : base(collection) { }
    }
}
