using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.RegistryCleaner
{
    /// <summary>
    /// The state of the nightly clean of the registry keys that a Hyper-V host agent keeps for machines no longer there.
    /// </summary>
    [DataContract(Name = "hyperVOrphanedRegistryKeysCleanStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVOrphanedRegistryKeysCleanStatus
    {
    }
}
