/*
 * Wraps one Process behind IProcessRunner. The constructor adjusts the caller's start info and
 * wires the events. Start launches the process and, without shell execution, begins the
 * asynchronous line reads. Wait blocks until the process exits. A cancellation during Wait kills
 * the process, and Wait then throws OperationCanceledException once the process has ended. The
 * process's Exited event is raised again with this runner as the sender.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    /// <summary>
    /// Runs a process, hands its output and error lines to a status writer, and kills it when its wait is cancelled.
    /// </summary>
    public sealed class ProcessRunner : IProcessRunner
    {
        private readonly Process _process;
        private readonly IStatusWriter _statusWriter;
        private readonly bool _useShellExecute;

        public ProcessRunner(ProcessStartInfo processStartInfo, IStatusWriter statusWriter, bool useShellExecute)
        {
            _statusWriter = statusWriter;
            _useShellExecute = useShellExecute;
            // The caller's start info object is changed in place. Without shell execution, output
            // and error are always redirected and no window is created, even when no status writer
            // is given.
            processStartInfo.UseShellExecute = useShellExecute;
            if (!useShellExecute)
            {
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.CreateNoWindow = true;
            }

            // Without EnableRaisingEvents the process's Exited event never fires, so Exited on
            // this runner would never fire either.
            _process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };
            _process.Exited += (sender, e) =>
            {
                var handler = Exited;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
            if (!useShellExecute && statusWriter != null)
            {
                _process.OutputDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        statusWriter.WriteStatus(e.Data);
                    }
                };
                _process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        statusWriter.WriteErrorStatus(e.Data);
                    }
                };
            }
        }

        public event EventHandler Exited;

        public int ExitCode
        {
            get { return _process.ExitCode; }
        }

        public void Start()
        {
            _process.Start();
            // The asynchronous reads may begin only after Start and only on redirected streams, so
            // they depend on the same flag that decided the redirection in the constructor.
            if (!_useShellExecute)
            {
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
        }

        public void Wait(CancellationToken cancellationToken)
        {
            // A token that is already cancelled runs Kill at once. Otherwise Kill runs on
            // cancellation and WaitForExit returns when the killed process ends. Disposing the
            // registration keeps a later cancellation from killing anything.
            using (cancellationToken.Register(Kill))
            {
                _process.WaitForExit();
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            _process.Dispose();
        }

        private void Kill()
        {
            try
            {
                // The HasExited check and the catch together cover a process that exits before or
                // during the kill.
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // The process has exited in the meantime.
            }
        }
    }
}
