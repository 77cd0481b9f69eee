using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// What an export target (a hypervisor) can give an exported machine; each kind of target has its own.
    /// </summary>
    [DataContract(Name = "targetCapabilities", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(HyperVCapabilities))]
    public abstract class TargetCapabilities
    {
    }
}
