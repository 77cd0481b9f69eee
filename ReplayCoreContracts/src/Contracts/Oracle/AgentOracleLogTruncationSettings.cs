/*
 * Adds per-agent Oracle log-truncation settings to the inherited nightly settings: a use-defaults
 * flag, a parameters object and the time of the last truncation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "agentOracleLogTruncationSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentOracleLogTruncationSettings : NightlySettings
    {
        public AgentOracleLogTruncationSettings()
        {
            // A newly constructed object starts with defaults switched on and a freshly built
            // Parameters object rather than null.
            UseDefaultParameters = true;
            Parameters = new OracleLogsTruncationParameters();
        }

        [DataMember(Name = "useDefaultParameters")]
        public bool UseDefaultParameters { get; set; }

        [DataMember(Name = "parameters")]
        public OracleLogsTruncationParameters Parameters { get; set; }

        [DataMember(Name = "lastLogTruncation")]
        public DateTime LastLogTruncation { get; set; }
    }
}
