/*
 * Wraps a list of nightly job ids in a collection contract whose items serialize as nightlyJobId
 * elements. One constructor starts empty and the other copies any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [CollectionDataContract(Name = "nightlyJobIds", ItemName = "nightlyJobId", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobIdCollection : List<NightlyJobId>
    {
        public NightlyJobIdCollection()
        {
        }

        public NightlyJobIdCollection(IEnumerable<NightlyJobId> ids)
            : base(ids)
        {
        }
    }
}
