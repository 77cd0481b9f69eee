using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The kinds of job a job search asks for.
    /// </summary>
    [CollectionDataContract(Name = "backgroundJobTypeCollection", Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobTypeCollection : List<BackgroundJobType>
    {
        public BackgroundJobTypeCollection()
        {
        }

        public BackgroundJobTypeCollection(IEnumerable<BackgroundJobType> items)
            : base(items)
        {
        }
    }
}
