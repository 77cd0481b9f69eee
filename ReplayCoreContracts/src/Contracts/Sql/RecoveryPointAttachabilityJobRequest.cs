using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// Checks that the SQL Server databases of one recovery point attach.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class RecoveryPointAttachabilityJobRequest : BackgroundJobRequest
    {
        [DataMember]
        public string RecoveryPointId { get; set; }

        [DataMember]
        public AttachabilitySettings AttachabilitySettings { get; set; }
    }
}
