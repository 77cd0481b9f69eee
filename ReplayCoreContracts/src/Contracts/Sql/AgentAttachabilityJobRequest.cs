using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// Checks the attachability of the last recovery point of one machine, within a nightly check.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class AgentAttachabilityJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public string AgentName { get; set; }

        [DataMember]
        public AttachabilitySettings AttachabilitySettings { get; set; }
    }
}
