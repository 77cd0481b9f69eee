namespace Replay.Common.SSHClient
{
    /// <summary>
    /// Where and as whom an SSH session logs in.
    /// </summary>
    public class SshSessionParameters
    {
        /// <summary>Host name or address of the remote machine.</summary>
        public string Host { get; set; }

        /// <summary>SSH port; 0 means the default port 22.</summary>
        public uint Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>Connection and command timeout in seconds; 0 means the default of 60 seconds.</summary>
        public uint Timeout { get; set; }
    }
}
