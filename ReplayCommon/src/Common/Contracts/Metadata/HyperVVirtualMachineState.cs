using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The state of a Hyper-V virtual machine as its host reports it in the machine's metadata.
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum HyperVVirtualMachineState
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Running = 2,

        [EnumMember]
        Off = 3,

        [EnumMember]
        Stopping = 4,

        [EnumMember]
        Saved = 6,

        [EnumMember]
        Paused = 9,

        [EnumMember]
        Starting = 10,

        [EnumMember]
        Saving = 32773,

        [EnumMember]
        Pausing = 32776,

        [EnumMember]
        Resuming = 32777
    }
}
