using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.ServiceModel;
using System.Threading;
using MailboxRestore.Contracts.Restore;
using MailboxRestore.Contracts.Settings;

namespace MailboxRestore.Implementation.Restore
{
    /// <summary>
    /// Starts and stops restore servers: the MailboxRestore.Restore.Server.exe process that runs as the user of
    /// a restore session and calls MAPI for it, one per session.
    /// </summary>
    public static class RestoreServerRunner
    {
        public const string RestoreServerExe = "MailboxRestore.Restore.Server.exe";

        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Starts the restore server of session <paramref name="id"/> as the given user through
        /// <paramref name="startProcess"/> (which returns the id of the started process), and waits until it
        /// answers on its endpoint, at most the settings' start timeout; a server that does not answer by then is
        /// stopped and <see cref="TimeoutException"/> thrown.
        /// </summary>
        public static RestoreServerInstance StartRestoreServer(
            string id,
            string displayName,
            string userName,
            SecureString password,
            string subFolderPath,
            Func<ProcessStartInfo, int> startProcess,
            IMrSettings settings)
        {
            if (startProcess == null)
            {
                throw new ArgumentNullException("startProcess");
            }

            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            string folder = Path.Combine(settings.BinariesPath, subFolderPath ?? string.Empty);
            string fileName = Path.Combine(folder, RestoreServerExe);
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "The restore server '{0}' is not installed.", fileName), fileName);
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = id,
                WorkingDirectory = folder,
                UserName = userName,
                Password = password,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            var instance = new RestoreServerInstance { Id = id, DisplayName = displayName, ProcessId = startProcess(startInfo) };

            var deadline = DateTime.UtcNow + settings.RestoreServerStartTimeout;
            while (true)
            {
                try
                {
                    using (var service = new RestoreService(settings, id))
                    {
                        instance.IsMapiLoaded = service.IsMapiLoaded();
                        return instance;
                    }
                }
                catch (CommunicationException)
                {
                    // Not listening yet.
                }
                catch (TimeoutException)
                {
                    // Not answering yet.
                }

                if (DateTime.UtcNow >= deadline)
                {
                    StopRestoreServer(instance);
                    throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "The restore server '{0}' (process {1}) did not answer within {2}.", id, instance.ProcessId, settings.RestoreServerStartTimeout));
                }

                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Stops the process of a restore server; one that has already exited is left alone.
        /// </summary>
        public static void StopRestoreServer(RestoreServerInstance instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            try
            {
                using (var process = Process.GetProcessById(instance.ProcessId))
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
            catch (ArgumentException)
            {
                // No process with this id runs any more.
            }
            catch (InvalidOperationException)
            {
                // The process exited in the meantime.
            }
        }
    }
}
