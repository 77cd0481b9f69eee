using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    /// <summary>
    /// Time limits of the calls that a transfer makes to the agent; a new instance holds the defaults.
    /// </summary>
    [DataContract(Name = "agentTransferSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentTransferSettings
    {
        /// <summary>
        /// The default time allowed for reading or writing the driver metadata of a volume snapshot.
        /// </summary>
        public static readonly TimeSpan DefaultMetadataAccessTimeout = TimeSpan.FromMinutes(10);

        public AgentTransferSettings()
        {
            MetadataAccessTimeout = DefaultMetadataAccessTimeout;
        }

        [DataMember(Name = "metadataAccessTimeout")]
        public TimeSpan MetadataAccessTimeout { get; set; }
    }
}
