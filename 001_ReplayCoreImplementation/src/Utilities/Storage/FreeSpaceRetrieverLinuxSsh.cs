/*
 * Measures free space in a remote Linux directory over an SSH shell session. Each call opens a new
 * session. If the target directory is absent, it is created so there is a path to query, and it is
 * removed again afterwards.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.SSHClient;

    #endregion

    public sealed class FreeSpaceRetrieverLinuxSsh : IFreeSpaceRetriever {
        #region << Fields >> ...

        private readonly SshSessionParameters _sshSessionParameters;

        #endregion

        #region Constructor(s) ...

        public FreeSpaceRetrieverLinuxSsh(SshSessionParameters sshSessionParameters) {
            _sshSessionParameters = sshSessionParameters;
        }

        #endregion

        #region << IFreeSpaceRetriever >> ...

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Finally block should not fail")]
        public ulong GetAvailableFreeSpaceOn(string targetPath) {
            // An empty path also throws ArgumentNullException.
            if (string.IsNullOrEmpty(targetPath)) {
                throw new ArgumentNullException("targetPath");
            }

            // The session is disposed at the end of each call; on permission errors it asks for
            // elevation, as its strategy sets.
            using (var linuxMachine = new RemoteLinuxMachine(_sshSessionParameters, SshChannelType.Shell, ElevationRequestStrategy.ElevateOnPermissionsError)) {
                // Recorded before any creation, so the finally block deletes only a directory this
                // call made, never one that was already there.
                var targetPathExists = linuxMachine.DirectoryExists(targetPath);

                try {
                    if (!targetPathExists) {
                        linuxMachine.CreateDirectory(targetPath);
                    }

                    return linuxMachine.GetAvailableFreeSpaceOn(targetPath);
                } finally {
                    if (!targetPathExists) {
                        // Deletion errors are dropped so they cannot replace the free-space result
                        // or an exception already in flight.
                        try {
                            linuxMachine.DeleteDirectory(targetPath);
                        } catch (Exception) { }
                    }
                }
            }
        }

        #endregion
    }
}
