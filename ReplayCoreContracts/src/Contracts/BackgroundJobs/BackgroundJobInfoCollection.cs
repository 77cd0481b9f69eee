/*
 * List of BackgroundJobInfo usable as a data contract collection, with a copy constructor that
 * fills it from any sequence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [CollectionDataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobInfoCollection : List<BackgroundJobInfo>
    {
        public BackgroundJobInfoCollection()
        {
        }

        public BackgroundJobInfoCollection(IEnumerable<BackgroundJobInfo> collection)
            : base(collection)
        {
        }
    }
}
