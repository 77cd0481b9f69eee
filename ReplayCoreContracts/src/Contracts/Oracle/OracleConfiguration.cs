/*
 * Holds the Core's Oracle settings. The constructor creates an empty CoreOracleSettings, so a
 * newly built configuration has no null settings object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "oracleConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleConfiguration
    {
        public OracleConfiguration()
        {
            CoreOracleSettings = new CoreOracleSettings();
        }

        [DataMember(Name = "coreOracleSettings")]
        public CoreOracleSettings CoreOracleSettings { get; set; }
    }
}
