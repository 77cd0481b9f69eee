/*
 * Checks over an SSH shell session that a Linux directory exists, or, when write access is
 * requested, that a directory can be created there. For a write check it creates a probe folder
 * under an existing path, or the path itself when it is missing. Whatever it created is deleted
 * afterwards.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    using Replay.Common.SSHClient;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    #endregion

    public sealed class PathAccessibilityValidatorLinuxSsh : IPathAccessibilityValidator {
        #region Constants ...

        /// <summary>
        /// Name of the probe folder created under an existing path during a write check.
        /// </summary>
        private const string TestFolderName = "rwtest";

        #endregion

        #region << Fields >> ...

        private readonly SshSessionParameters _sshSessionParameters;
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion

        #region Constructor(s) ...

        public PathAccessibilityValidatorLinuxSsh(SshSessionParameters sshSessionParameters) {
            _sshSessionParameters = sshSessionParameters;
        }

        #endregion

        #region << IPathAccessibilityValidator >> ...
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Clean up code should not throw")]
        public void ValidatePathIsAccessible(string path, bool requestWriteAccess) {
            if (string.IsNullOrEmpty(path)) {
                throw new ArgumentNullException("path");
            }

            // One session per call, disposed when validation ends; permission errors trigger
            // elevation.
            using (var linuxMachine = new RemoteLinuxMachine(_sshSessionParameters, SshChannelType.Shell, ElevationRequestStrategy.ElevateOnPermissionsError)) {
                var pathExists = linuxMachine.DirectoryExists(path);
                if (requestWriteAccess) {
                    // Example: for an existing "/mnt/backup" the probe is "/mnt/backup/rwtest";
                    // for a missing "/mnt/new", "/mnt/new" itself is created and then deleted.
                    var testPath = pathExists ? String.Format(CultureInfo.InvariantCulture, "{0}/{1}", path, TestFolderName) : path;
                    // Set only after a successful create, so a failed attempt never deletes
                    // anything.
                    var testFolderCreated = false;
                    try {
                        try {
                            linuxMachine.CreateDirectory(testPath);
                            testFolderCreated = true;
                        } catch (InvalidOperationException exception) {
                            _logger.ErrorException(exception, "The specified path '{0}' is not reachable");
                            var message = SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.LinuxPathIsNotAccessible, path, _sshSessionParameters.UserName);
                            throw new PathUnreachableException(message, exception);
                        }
                    } finally {
                        if (testFolderCreated) {
                            try {
                                // Deletion errors are swallowed so they cannot replace the
                                // validation outcome.
                                linuxMachine.DeleteDirectory(testPath);
                            } catch (Exception) { }
                        }
                    }
                } else {
                    // A read-only check only tests that the directory exists; nothing is read.
                    if (!pathExists) {
                        throw new PathUnreachableException(SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.PathIsUnreachable, path));
                    }
                }
            }
        }

        #endregion
    }
}
