/*
 * Log truncation job request for one Oracle instance. It holds the credentials to use, the
 * truncation parameters (retention policy, deletion policy and archive file count) and whether it
 * runs as part of the nightly jobs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    [DataContract(Name = "oracleLogTruncationJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class OracleLogTruncationJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Name = "credentials")]
        public MetadataCredentials Credentials { get; set; }

        [DataMember(Name = "parameters")]
        public OracleLogsTruncationParameters Parameters { get; set; }

        [DataMember(Name = "isNightlyJob")]
        public bool IsNightlyJob { get; set; }
    }
}
