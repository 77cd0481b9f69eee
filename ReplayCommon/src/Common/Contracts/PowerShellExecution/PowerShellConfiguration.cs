using System;
using System.IO;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// The PowerShell settings of an agent: where its scripts are (<see cref="ScriptName"/> names the files) and the
    /// status of the machine its machine status script is given.
    /// </summary>
    [DataContract(Name = "powerShellConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PowerShellConfiguration
    {
        public PowerShellConfiguration()
        {
            ScriptsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalriDor", "Scripts");
        }

        [DataMember(Name = "scriptsDirectory")]
        public string ScriptsDirectory { get; set; }

        [DataMember(Name = "machineStatusInfo")]
        public MachineStatus MachineStatusInfo { get; set; }
    }
}
