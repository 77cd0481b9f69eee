/*
 * Serializable summary of one seeding job as a provider lists it: its id, its type and status as
 * free text, and its creation time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    [Serializable]
    [DataContract(Name = "seedJob", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedJob
    {
        [DataMember(Name = "jobId")]
        public string JobId { get; set; }

        [DataMember(Name = "jobType")]
        public string JobType { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "creationDate")]
        public DateTime CreationDate { get; set; }
    }
}
