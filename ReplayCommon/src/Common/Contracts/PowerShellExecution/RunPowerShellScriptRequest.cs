using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Asks an agent to run the script of a name with parameters (name and value as text).
    /// </summary>
    [DataContract(Name = "runPowerShellScriptRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RunPowerShellScriptRequest
    {
        public RunPowerShellScriptRequest()
        {
            Parameters = new Dictionary<string, string>();
        }

        [DataMember(Name = "scriptName")]
        public ScriptName ScriptName { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
