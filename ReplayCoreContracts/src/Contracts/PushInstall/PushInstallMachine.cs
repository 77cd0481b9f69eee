using System.Runtime.Serialization;
using Replay.Common.Contracts.WmiApi.Services;

namespace Replay.Core.Contracts.PushInstall
{
    /// <summary>
    /// A machine to deploy the agent to, and what to do there.
    /// </summary>
    [DataContract(Name = "pushInstallMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PushInstallMachine : MachineInfo
    {
        [DataMember(Name = "deployAction")]
        public DeployAction DeployAction { get; set; }

        [DataMember(Name = "ignoreXPDriversReboot")]
        public bool IgnoreXPDriversReboot { get; set; }
    }
}
