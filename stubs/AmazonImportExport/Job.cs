// Stands in for a job of Amazon's import/export service as its client (AWSSDK.ImportExport) gives it: the members the Core's
// Amazon provider reads, kept by the service's stand-in (AmazonImportExportClient) as one file a job.
using System;
using System.Runtime.Serialization;

namespace Amazon.ImportExport
{
    public enum JobType
    {
        Import,
        Export
    }

    [DataContract(Name = "job", Namespace = "")]
    public class Job
    {
        /// <summary>The status of a job that waits for its device (which never reaches the stand-in).</summary>
        public const string Pending = "Pending";

        public const string Canceled = "Canceled";

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public JobType JobType { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public DateTime CreationDate { get; set; }

        /// <summary>What the job ships: "bucket: name" for an import, "exportBucket: name" for an export.</summary>
        [DataMember]
        public string Manifest { get; set; }
    }
}
