/*
 * Serializable status of one Glacier job on an archive: the job and archive ids, whether it has
 * completed, the status code and message as text, its retrieval tier, and when it was created and
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Glacier
{
    [Serializable]
    [DataContract(Name = "amazonGlacierJobInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AmazonGlacierJobInfo
    {
        [DataMember(Name = "jobId")]
        public string JobId { get; set; }

        [DataMember(Name = "archiveId")]
        public string ArchiveId { get; set; }

        [DataMember(Name = "completed")]
        public bool Completed { get; set; }

        [DataMember(Name = "statusCode")]
        public string StatusCode { get; set; }

        [DataMember(Name = "statusMessage")]
        public string StatusMessage { get; set; }

        /// <summary>
        /// An unset tier reads Standard, the first member, which has value zero.
        /// </summary>
        [DataMember(Name = "tier")]
        public AmazonGlacierTier Tier { get; set; }

        [DataMember(Name = "creationDate")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Nullable because a job that has not completed has no completion time yet.
        /// </summary>
        [DataMember(Name = "completionDate")]
        public DateTime? CompletionDate { get; set; }
    }
}
