using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// The stored configuration of the nightly jobs: the time of day (UTC) at which they start.
    /// </summary>
    [DataContract(Name = "nightlyJobsConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobsConfiguration
    {
        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }
    }
}
