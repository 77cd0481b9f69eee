using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Agent.Contracts.HyperV.RegistryCleaner
{
    /// <summary>
    /// The state of the nightly clean of the registry keys that a Hyper-V host agent keeps for machines no longer there.
    /// </summary>
    [DataContract(Name = "hyperVOrphanedRegistryKeysCleanStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVOrphanedRegistryKeysCleanStatus
    {
        /// <summary>Whether the clean ended (done or failed).</summary>
        [DataMember(Name = "isFinished")]
        public bool IsFinished { get; set; }

        /// <summary>Why the clean failed; null when it did not.</summary>
        [DataMember(Name = "failureReason")]
        public ServerError FailureReason { get; set; }
    }
}
