namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The kind of SSH channel a remote machine is opened for.
    /// </summary>
    public enum SshChannelType
    {
        /// <summary>Commands through a shell.</summary>
        Shell = 0,

        /// <summary>File operations (SFTP) and short commands.</summary>
        FileOperationsChannel = 1,

        /// <summary>Commands that need elevation.</summary>
        Escalate = 2,

        /// <summary>Commands without a terminal.</summary>
        NoTty = 3,

        /// <summary>Queries of the agent service.</summary>
        Akiva = 4,

        /// <summary>A terminal session for long running installs.</summary>
        TerminalSession = 5,
    }
}
