using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    [DataContract(Name = "oracleInstance", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class OracleInstance
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "oracleHomeName")]
        public string OracleHomeName { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isTnsListenerServiceRunning")]
        public bool IsTnsListenerServiceRunning { get; set; }

        [DataMember(Name = "isVssWriterServiceRunning")]
        public bool IsVssWriterServiceRunning { get; set; }

        [DataMember(Name = "database")]
        public OracleDatabase Database { get; set; }

        /// <summary>
        /// Set when the agent could not read the metadata of this instance.
        /// </summary>
        [DataMember(Name = "metadataError")]
        public WCFClientBase.ServerError MetadataError { get; set; }
    }
}
