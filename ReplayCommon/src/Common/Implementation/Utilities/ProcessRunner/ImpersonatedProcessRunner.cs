using System;
using System.Diagnostics;
using Replay.Common.Contracts.Utilities.StatusWriter;

namespace Replay.Common.Implementation.Utilities.ProcessRunner
{
    /// <summary>
    /// Starts a process as the user that its start info names (user name as "DOMAIN\user" or "user@domain", and
    /// password), with that user's profile loaded, and hands its output and error lines to a status writer.
    /// The process goes on running after the runner is disposed.
    /// </summary>
    public sealed class ImpersonatedProcessRunner : IDisposable
    {
        private readonly Process _process;

        public ImpersonatedProcessRunner(ProcessStartInfo processStartInfo, IStatusWriter statusWriter)
        {
            if (processStartInfo == null)
            {
                throw new ArgumentNullException("processStartInfo");
            }

            if (string.IsNullOrWhiteSpace(processStartInfo.UserName))
            {
                throw new ArgumentException("The process start info names no user to run the process as.", "processStartInfo");
            }

            // A qualified name "DOMAIN\user" is split into the domain and the user name, as the logon needs them.
            int separator = processStartInfo.UserName.IndexOf('\\');
            if (separator > 0 && string.IsNullOrEmpty(processStartInfo.Domain))
            {
                processStartInfo.Domain = processStartInfo.UserName.Substring(0, separator);
                processStartInfo.UserName = processStartInfo.UserName.Substring(separator + 1);
            }

            processStartInfo.UseShellExecute = false;
            processStartInfo.LoadUserProfile = true;
            processStartInfo.RedirectStandardOutput = statusWriter != null;
            processStartInfo.RedirectStandardError = statusWriter != null;

            _process = new Process { StartInfo = processStartInfo };
            if (statusWriter != null)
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

        /// <summary>
        /// Gets the id of the started process.
        /// </summary>
        public int ProcessId
        {
            get { return _process.Id; }
        }

        public void Start()
        {
            _process.Start();
            if (_process.StartInfo.RedirectStandardOutput)
            {
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }
        }

        public void Dispose()
        {
            _process.Dispose();
        }
    }
}
