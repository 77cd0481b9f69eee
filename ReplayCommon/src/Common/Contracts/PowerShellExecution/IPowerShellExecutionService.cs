using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Runs the script of a name on this Core, when a person put one in place, with the job's objects as its variables.
    /// </summary>
    public interface IPowerShellExecutionService
    {
        void RunPowerShellScriptFromFile(ScriptName scriptName, IDictionary<string, object> parameters, CancellationToken cancellationToken);
    }
}
