/*
 * Wraps OracleMetadata with one added flag, IsOracleVssWriterExcluded, so that callers receive
 * both in one serialized object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Core.Contracts.Oracle
{
    [DataContract(Name = "oracleMetadataExtended", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleMetadataExtended
    {
        [DataMember(Name = "oracleMetadata")]
        public OracleMetadata OracleMetadata { get; set; }

        [DataMember(Name = "isOracleVssWriterExcluded")]
        public bool IsOracleVssWriterExcluded { get; set; }
    }
}
