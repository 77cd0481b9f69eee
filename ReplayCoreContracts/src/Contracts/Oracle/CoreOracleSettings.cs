/*
 * Pairs the core-wide Oracle integrity-check and log-truncation settings in one data contract, in
 * the same shape as the per-agent grouping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "coreOracleSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreOracleSettings
    {
        public CoreOracleSettings()
        {
            // Both sections are built here, so a new instance has no null member.
            OracleIntegrityCheckSettings = new OracleIntegrityCheckSettings();
            OracleLogTruncationSettings = new OracleLogTruncationSettings();
        }

        [DataMember(Name = "oracleIntegrityCheckSettings")]
        public OracleIntegrityCheckSettings OracleIntegrityCheckSettings { get; set; }

        [DataMember(Name = "oracleLogTruncationSettings")]
        public OracleLogTruncationSettings OracleLogTruncationSettings { get; set; }
    }
}
