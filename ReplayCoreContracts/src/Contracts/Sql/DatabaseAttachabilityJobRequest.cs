using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// Shows the attachability check of one database of a recovery point.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class DatabaseAttachabilityJobRequest : ChildBackgroundJobRequest
    {
        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public string RecoveryPointName { get; set; }
    }
}
