/*
 * Nightly job settings for Oracle log truncation, carrying the truncation parameters. The
 * constructor fills them with a default parameters object whose retention policy starts at zero
 * days.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "oracleLogTruncationSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleLogTruncationSettings : NightlySettings
    {
        public OracleLogTruncationSettings()
        {
            Parameters = new OracleLogsTruncationParameters();
        }

        [DataMember(Name = "parameters")]
        public OracleLogsTruncationParameters Parameters { get; set; }
    }
}
