/*
 * A list of RAID levels that serializes as a collection named raidTypes, each element named
 * raidType; the second constructor copies a given sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    [CollectionDataContract(Name = "raidTypes", Namespace = "http://ralridor.com/management/api/2010/05", ItemName = "raidType")]
    public class RaidTypeCollection : List<RaidType>
    {
        public RaidTypeCollection()
        {
        }

        public RaidTypeCollection(IEnumerable<RaidType> raidTypes)
            : base(raidTypes)
        {
        }
    }
}
