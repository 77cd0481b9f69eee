/*
 * Describes the Oracle side of a machine: whether Oracle server is installed, a health status, and
 * the homes found, each home holding its own instances.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleMetadata
    {
        public OracleMetadata()
        {
            // Empty rather than null for new objects; deserialized objects keep whatever the
            // message holds.
            Homes = new OracleHomeCollection();
        }

        [DataMember(Name = "isOracleServerInstalled", Order = 1)]
        public bool IsOracleServerInstalled { get; set; }

        [DataMember(Name = "healthStatus", Order = 2)]
        public OracleHealthStatus HealthStatus { get; set; }

        [DataMember(Name = "homes", Order = 3)]
        public OracleHomeCollection Homes { get; set; }
    }
}
