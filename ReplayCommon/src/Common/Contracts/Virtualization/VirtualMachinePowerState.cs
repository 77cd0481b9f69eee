/*
 * The power state of a virtual machine as a data-contract enum, with each member serialized by its
 * name.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Power state of a virtual machine.
    /// </summary>
    [DataContract(Name = "virtualMachinePowerState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum VirtualMachinePowerState
    {
        /// <summary>
        /// Unknown is 0, the value that an unset field holds.
        /// </summary>
        [EnumMember]
        Unknown,

        [EnumMember]
        PoweredOff,

        [EnumMember]
        PoweredOn,

        [EnumMember]
        Suspended,
    }
}
