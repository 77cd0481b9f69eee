namespace Replay.Common.SSHClient
{
    /// <summary>
    /// The result of a command run on a remote machine.
    /// </summary>
    public class OperatingSystemCommandResult
    {
        /// <summary>Exit code of the command (0 for success).</summary>
        public int ExitCode { get; set; }

        /// <summary>What the command wrote to its standard output.</summary>
        public string ExitSignal { get; set; }

        /// <summary>What the command wrote to its standard error.</summary>
        public string ErrorMessage { get; set; }
    }
}
