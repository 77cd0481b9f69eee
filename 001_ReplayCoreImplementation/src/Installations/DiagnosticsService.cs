/*
 * RestartService builds a platform-specific waiter command from this process id and its command
 * line, starts it without a window, and then ends this process with exit code 0, which lets the
 * waiter go on. Quote escapes each argument for the shell text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Replay.Logging;

namespace Replay.Core.Implementation.Installations
{
    /// <summary>
    /// Restarts the Core: a detached shell waits until this process has ended and then starts the program
    /// again with the same command line (under Mono through the mono runtime); this process then exits.
    /// </summary>
    public class DiagnosticsService : IDiagnosticsService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public void RestartService()
        {
            var arguments = Environment.GetCommandLineArgs();
            // The first argument is the program path; each argument is quoted as needed and joined
            // with spaces.
            var program = string.Join(" ", arguments.Select(Quote));
            // The Mono.Runtime type exists only when running under Mono, so there the program must
            // be started through the mono command.
            if (Type.GetType("Mono.Runtime") != null)
            {
                program = "mono " + program;
            }

            int processId = Process.GetCurrentProcess().Id;
            ProcessStartInfo startInfo;
            if (Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX)
            {
                // kill -0 checks every second whether the process still exists; exec then replaces
                // the shell with the program. The whole script is quoted as one argument to -c.
                startInfo = new ProcessStartInfo("/bin/sh", "-c " + Quote(string.Format(CultureInfo.InvariantCulture,
                    "while kill -0 {0} 2>/dev/null; do sleep 1; done; exec {1}", processId, program)));
            }
            else
            {
                // The path's double quotes become single quotes so it fits inside the
                // double-quoted -Command text; the other arguments go into a single-quoted
                // ArgumentList, so their single quotes are doubled.
                startInfo = new ProcessStartInfo("powershell.exe", string.Format(CultureInfo.InvariantCulture,
                    "-NoProfile -Command \"Wait-Process -Id {0} -ErrorAction SilentlyContinue; Start-Process -FilePath {1} -ArgumentList '{2}'\"",
                    processId, Quote(arguments[0]).Replace("\"", "'"), string.Join(" ", arguments.Skip(1).Select(Quote)).Replace("'", "''")));
            }

            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            _logger.Info("Restarting the Core: {0}", program);
            Process.Start(startInfo);
            // The waiter only goes on once this process has ended.
            Environment.Exit(0);
        }

        private static string Quote(string argument)
        {
            // Plain arguments pass unchanged; ones that are empty or hold a space or quote are
            // wrapped in double quotes with backslashes and quotes escaped. Example: run stays
            // run, a b becomes "a b", and an empty argument becomes "".
            return argument.IndexOfAny(new[] { ' ', '"', '\'' }) < 0 && argument.Length > 0
                ? argument
                : "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
