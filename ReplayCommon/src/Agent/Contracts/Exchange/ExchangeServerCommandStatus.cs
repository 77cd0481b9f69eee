using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using WCFClientBase;

namespace Replay.Agent.Contracts.Exchange
{
    /// <summary>
    /// The state of an Exchange server command (dismount/mount of databases and the like) running on an agent.
    /// </summary>
    [DataContract(Namespace = "http://apprecovery.com/agent/api/2013/01")]
    public class ExchangeServerCommandStatus
    {
        /// <summary>
        /// Whether the command has finished, successfully or not.
        /// </summary>
        [DataMember]
        public bool IsFinished { get; set; }

        /// <summary>
        /// The error the command failed with, null when it succeeded or still runs.
        /// </summary>
        [DataMember]
        public ServerError FailureReason { get; set; }

        /// <summary>
        /// The Exchange services the command processed.
        /// </summary>
        [DataMember]
        public StringCollection ProcessedServices { get; set; }

        /// <summary>
        /// The Exchange services the command left out.
        /// </summary>
        [DataMember]
        public StringCollection ExcludedServices { get; set; }
    }
}
