using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// The request of a job started by a parent job.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public abstract class ChildBackgroundJobRequest : BackgroundJobRequest
    {
        [IgnoreDataMember]
        public IParentBackgroundJob ParentBackgroundJob { get; set; }
    }
}
