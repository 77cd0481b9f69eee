using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Replay.Common.Implementation.Diagnostics
{
    /// <summary>
    /// Runs a public static method in a new Windows PowerShell process: the process loads the method's assembly and
    /// calls the method with the string arguments, and lives on when this process ends.
    /// </summary>
    public class OutOfProcRunner : IOutOfProcRunner
    {
        private const string PowerShellFileName = "powershell.exe";

        public Process CallMethodOutOfProcess(Type type, string methodName, params string[] arguments)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, (arguments ?? new string[0]).Select(x => typeof(string)).ToArray(), null) == null)
            {
                throw new MissingMethodException(type.FullName, methodName);
            }

            var command = string.Format(CultureInfo.InvariantCulture, "Add-Type -Path {0}; [{1}]::{2}({3})",
                Quote(type.Assembly.Location), type.FullName, methodName, string.Join(", ", (arguments ?? new string[0]).Select(Quote)));
            // The command goes encoded, so that no quoting of the command line can change it.
            var startInfo = new ProcessStartInfo(PowerShellFileName,
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            return Process.Start(startInfo);
        }

        private static string Quote(string value)
        {
            return value == null ? "$null" : "'" + value.Replace("'", "''") + "'";
        }
    }
}
