/*
 * Child job request for an Oracle remount under the parent OracleRemountJobRequest. It names the
 * agent by id and gives the Oracle instance credentials to use.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Oracle;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Oracle.Remount
{
    [DataContract(Name = "oracleRemountDatabaseJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class OracleRemountDatabaseJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "instanceCredentials")]
        public OracleInstanceMetadataCredentials InstanceCredentials { get; set; }
    }
}
