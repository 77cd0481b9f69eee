/*
 * Bundles the start time of the nightly jobs with the settings of each job.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    [DataContract(Name = "nightlyJobsSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyJobsSettings
    {
        public NightlyJobsSettings()
        {
            // Jobs starts empty here, but the data contract serializer skips constructors, so a
            // deserialized object that lacks jobs holds null.
            Jobs = new List<NightlyJobSettings>();
        }

        [DataMember(Name = "startTime")]
        public DateTime StartTime { get; set; }

        [DataMember(Name = "jobs")]
        public List<NightlyJobSettings> Jobs { get; set; }
    }
}
