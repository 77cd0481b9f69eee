/*
 * Holds the parameters of an Oracle log truncation. The constructor sets a retention policy of
 * zero days, while the deletion policy and NumberArchiveFiles stay at their defaults. A
 * deserializer that skips constructors, as DataContractSerializer does, leaves RetentionPolicy
 * null when its element is missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Oracle;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "oracleLogsTruncationParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogsTruncationParameters
    {
        public OracleLogsTruncationParameters()
        {
            RetentionPolicy = new OracleLogsRetentionPolicy();
        }

        [DataMember(Name = "retentionPolicy")]
        public OracleLogsRetentionPolicy RetentionPolicy { get; set; }

        [DataMember(Name = "deletionPolicy")]
        public OracleLogsDeletionPolicy DeletionPolicy { get; set; }

        [DataMember(Name = "numberArchiveFiles")]
        public int NumberArchiveFiles { get; set; }
    }
}
