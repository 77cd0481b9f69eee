/*
 * Describes one Oracle instance as a data contract: its name, the home it belongs to, whether it
 * and its listener and VSS writer services run, its database, and any error met while reading its
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleInstance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstance
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Links the instance to its home by name, as a string rather than an object reference.
        /// </summary>
        [DataMember(Name = "oracleHomeName", Order = 2)]
        public string OracleHomeName { get; set; }

        [DataMember(Name = "isRunning", Order = 3)]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isTnsListenerServiceRunning", Order = 4)]
        public bool IsTnsListenerServiceRunning { get; set; }

        [DataMember(Name = "isVssWriterServiceRunning", Order = 5)]
        public bool IsVssWriterServiceRunning { get; set; }

        [DataMember(Name = "database", Order = 6)]
        public OracleDatabase Database { get; set; }

        /// <summary>
        /// Set when the agent could not read the metadata of this instance.
        /// </summary>
        [DataMember(Name = "metadataError", Order = 7)]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
