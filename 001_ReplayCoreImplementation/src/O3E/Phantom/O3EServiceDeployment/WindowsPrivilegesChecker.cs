/*
 * Checks whether a set of Windows credentials can open the registry on a host and whether that
 * account has administrative rights there. The registry check counts as a pass if an
 * O3ERegistryService can be built, remotely or locally, without throwing. The admin check runs the
 * bundled cadm.exe tool through a WMI wrapper, passing the quoted user, an optional domain and the
 * password. On a remote host the tool is first copied to a temporary folder there, run, and the
 * folder is removed. Exit code 0 means the account is an admin, and both public checks turn any
 * exception into false with a debug log.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Utilities;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom.O3EServiceDeployment
{
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
    public class WindowsPrivilegesChecker : IWindowsPrivilegesChecker
    {
        /// <summary>
        /// Supplies a fresh WMI wrapper for each admin check: an unbound one for the local machine,
        /// or one bound to the host and credentials for a remote check.
        /// </summary>
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public WindowsPrivilegesChecker(IWmiWrapperFactory wmiWrapperFactory)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        public bool IsUserHasAccessToRemoteRegistry(string host, string userName, string password)
        {
            string user, domain;
            NetworkHelper.ParseLoginStatic(userName, out domain, out user);

            try
            {
                // A remote host with credentials is used only when the host is non-empty and not
                // local; otherwise the parameterless constructor is used. The service is disposed
                // as soon as it is built, so the check is only whether construction throws.
                using (!string.IsNullOrEmpty(host) && !NetworkHelper.IsLocalHostStatic(host)
                    ? new O3ERegistryService(host, domain, user, password)
                    : new O3ERegistryService())
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Remote registry access check failed.");
                return false;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        public bool IsUserAdmin(string host, string userName, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    // The exception names whichever value is empty, checking the user first. The
                    // catch below turns it into false, so callers never see it.
                    throw new ArgumentException(string.IsNullOrEmpty(userName) ? "userName" : "password");
                }

                // An empty host counts as the local machine.
                return string.IsNullOrEmpty(host) || NetworkHelper.IsLocalHostStatic(host)
                    ? IsUserAdminLocal(userName, password)
                    : IsUserAdminRemote(host, userName, password);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Privileges check failed.");
                return false;
            }
        }

        private bool IsUserAdminLocal(string userName, string password)
        {
            string checkFilePath = GetCheckToolPath();
            string workingDir = Path.GetDirectoryName(checkFilePath);

            string user, domain;
            NetworkHelper.ParseLoginStatic(userName, out domain, out user);
            var wmiWrapper = _wmiWrapperFactory.Create();
            // The domain becomes its own argument only when the login parsed to a non-empty
            // domain. The order is tool path, user, optional domain, password.
            string command = string.IsNullOrEmpty(domain)
                ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", QuoteArgument(checkFilePath), QuoteArgument(user), QuoteArgument(password))
                : string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", QuoteArgument(checkFilePath), QuoteArgument(user), QuoteArgument(domain), QuoteArgument(password));

            int result;
            try
            {
                result = wmiWrapper.CreateProcessAndWaitForExit(command, new[] { password }, CancellationToken.None, workingDir);
            }
            catch (TimeoutException)
            {
                result = wmiWrapper.CreateProcessAndWaitForExit(command, new[] { password }, CancellationToken.None, workingDir);
            }

            if (result != 0)
            {
                _logger.Debug("Privileges check failed. Error code: {0}", result);
            }

            // Only exit code 0 counts as admin; any other code is logged first.
            return result == 0;
        }

        private bool IsUserAdminRemote(string host, string userName, string password)
        {
            string checkFilePath = GetCheckToolPath();
            var wmiWrapper = _wmiWrapperFactory.Create(host, userName, password, true);
            string copiedCheckTool;
            try
            {
                // A copy failure is logged here and rethrown, so IsUserAdmin also logs it and
                // returns false.
                copiedCheckTool = wmiWrapper.CopyFileToTempLocation(checkFilePath, "TestTools", host, userName, password);
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Failed to copy check tool to temp location.");
                throw;
            }

            string user, domain;
            NetworkHelper.ParseLoginStatic(userName, out domain, out user);
            string command = string.IsNullOrEmpty(domain)
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} {2}",
                    QuoteArgument(copiedCheckTool),
                    QuoteArgument(user),
                    QuoteArgument(password))
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} {1} {2} {3}",
                    QuoteArgument(copiedCheckTool),
                    QuoteArgument(user),
                    QuoteArgument(domain),
                    QuoteArgument(password));

            // The working directory is the copied tool's folder, which the RemoveFolder call below
            // deletes after the check.
            string workingDir = Path.GetDirectoryName(copiedCheckTool);
            int result;
            try
            {
                result = wmiWrapper.CreateProcessAndWaitForExit(command, new[] { password }, CancellationToken.None, workingDir);
            }
            catch (TimeoutException)
            {
                result = wmiWrapper.CreateProcessAndWaitForExit(command, new[] { password }, CancellationToken.None, workingDir);
            }

            // This cleanup runs only if the process call returns; if the retried call throws, it
            // is skipped.
            wmiWrapper.RemoveFolder(workingDir, string.Empty, true, false);

            if (result != 0)
            {
                _logger.Debug("Privileges check failed. Error code: {0}", result);
            }

            return result == 0;
        }

        /// <summary>
        /// Wraps a value in double quotes using the usual Windows argument rules. Backslashes are
        /// counted and held back. Before a quote they are doubled and one more is added to escape
        /// it; before any other character they stay as they are. Null becomes "". Example: a\"b
        /// becomes "a\\\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                builder.Append('\\', c == '"' ? (backslashes * 2) + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped. Example:
            // C:\dir\ becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static string GetCheckToolPath()
        {
            // If the assembly location has no directory part, the current directory is used
            // instead.
            string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                  ?? Directory.GetCurrentDirectory();
            // The tool lives beside the assembly's parent folder. An assembly in C:\App\bin gives
            // C:\App\Installers\StorageServer\Windows\cadm.exe.
            string path = Path.Combine(Directory.GetParent(assemblyPath).FullName, @"Installers\StorageServer\Windows");
            string checkFilePath = Path.Combine(path, "cadm.exe");

            if (!File.Exists(checkFilePath))
            {
                // Both callers reach this through IsUserAdmin, so a missing tool makes the admin
                // check return false.
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Administrative privileges check tool doesn't exist at path '{0}",
                        checkFilePath));
            }

            return checkFilePath;
        }
    }
}
