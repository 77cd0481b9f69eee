/*
 * Creates a new ProcessRunner on each call, passing the start info, status writer and shell
 * execution flag through; shell execution is off unless asked for.
 */
using System.Diagnostics;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    public class ProcessRunnerFactory : IProcessRunnerFactory
    {
        public IProcessRunner Create(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool useShellExecute = false)
        {
            return new ProcessRunner(processStartInfo, statusWriter, useShellExecute);
        }
    }
}
