/*
 * Defines the child job request for one agent. On top of ChildBackgroundJobRequest, it carries the
 * Oracle instance credentials to use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Core.Contracts.Oracle.EnableArchiveLogMode
{
    [DataContract(Name = "enableArchiveLogModeOnDatabaseJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class EnableArchiveLogModeOnDatabaseJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        /// <summary>
        /// Serialized under the name instanceCredentials, so the credentials travel inside the
        /// request.
        /// </summary>
        [DataMember(Name = "instanceCredentials")]
        public OracleInstanceMetadataCredentials InstanceCredentials { get; set; }
    }
}
