using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// What the Core sends an agent to truncate Oracle archived logs: which logs to delete (older
    /// than DeletionDate, or all but the newest NumberArchiveFiles), never past the last sequence
    /// number each instance has in a recovery point.
    /// </summary>
    [DataContract(Name = "agentOracleLogsTruncationParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentOracleLogsTruncationParameters
    {
        public AgentOracleLogsTruncationParameters()
        {
            LastSequenceNumbers = new LastSequenceNumberCollection();
        }

        [DataMember(Name = "deletionDate")]
        public DateTime DeletionDate { get; set; }

        [DataMember(Name = "deletionPolicy")]
        public OracleLogsDeletionPolicy DeletionPolicy { get; set; }

        [DataMember(Name = "numberArchiveFiles")]
        public int NumberArchiveFiles { get; set; }

        [DataMember(Name = "lastSequenceNumbers")]
        public LastSequenceNumberCollection LastSequenceNumbers { get; set; }

        [DataMember(Name = "metadataCredentials")]
        public MetadataCredentials MetadataCredentials { get; set; }
    }
}
