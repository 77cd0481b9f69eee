using System.Runtime.Serialization;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// What a machine is, as its agent's machine status script is told: unknown, or the live machine (e.g. an exported
    /// virtual machine started in place of the protected one).
    /// </summary>
    [DataContract(Name = "machineStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MachineStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        OnlineAsLive = 1,
    }
}
