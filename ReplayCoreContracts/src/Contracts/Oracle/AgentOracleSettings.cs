/*
 * Groups an agent's two Oracle nightly settings, integrity check and log truncation, into one data
 * contract under lower-camel-case serialized names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "agentOracleSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentOracleSettings
    {
        public AgentOracleSettings()
        {
            // Both sections are created here, so a newly constructed object has neither section
            // null.
            AgentOracleIntegrityCheckSettings = new AgentOracleIntegrityCheckSettings();
            AgentOracleLogTruncationSettings = new AgentOracleLogTruncationSettings();
        }

        [DataMember(Name = "agentOracleIntegrityCheckSettings")]
        public AgentOracleIntegrityCheckSettings AgentOracleIntegrityCheckSettings { get; set; }

        [DataMember(Name = "agentOracleLogTruncationSettings")]
        public AgentOracleLogTruncationSettings AgentOracleLogTruncationSettings { get; set; }
    }
}
