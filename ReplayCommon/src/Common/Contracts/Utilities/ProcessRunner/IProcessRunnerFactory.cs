using System.Diagnostics;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Contracts.Utilities.ProcessRunner
{
    public interface IProcessRunnerFactory
    {
        /// <summary>
        /// A runner of the process that writes the process's output and error lines to the status
        /// writer given (null for none); with useShellExecute the process is started by the shell and
        /// its output is not read.
        /// </summary>
        IProcessRunner Create(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool useShellExecute = false);
    }
}
