/*
 * One concurrency limit: how many jobs of one BackgroundJobType may run at once.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobSettings
    {
        [DataMember]
        public BackgroundJobType JobType { get; set; }

        [DataMember]
        public uint MaxConcurrentJobs { get; set; }
    }
}
