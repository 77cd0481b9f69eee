/*
 * Provides a list of RackspaceRegion under its own collection contract name; the second
 * constructor copies the given sequence into the new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Rackspace
{
    [Serializable]
    [CollectionDataContract(Name = "rackspaceRegionsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RackspaceRegionsCollection : List<RackspaceRegion>
    {
        public RackspaceRegionsCollection()
        {
        }

        public RackspaceRegionsCollection(IEnumerable<RackspaceRegion> items)
            : base(items)
        {
        }

    }
}
