namespace Replay.Common.WhiteLabeling.Contracts
{
    /// <summary>
    /// The product names fixed at build time (service names, registry keys, image and log file names), in the
    /// neutral names that <see cref="WhiteLabelingInfo"/> starts with.
    /// </summary>
    public static class WhiteLabelStrings
    {
        public const string ShortCompanyName = "Recovery";

        public const string CoreProductName = "Core";

        public const string AgentProductName = "Agent";

        /// <summary>
        /// The service name that agents of older versions installed under.
        /// </summary>
        public const string ObsoleteAgentServiceName = "RecoveryAgentService";

        /// <summary>
        /// The key below which the boot environment keeps its settings.
        /// </summary>
        public const string RootRegistryKey = "Recovery";

        /// <summary>
        /// The boot image that restores a Windows machine from its recovery points.
        /// </summary>
        public const string URCProductName = "Universal Recovery Console";

        public const string URCShortProductName = "URC";

        /// <summary>
        /// The boot medium that restores a Linux machine.
        /// </summary>
        public const string LinuxLiveDVD = "Linux Live DVD";

        /// <summary>
        /// The log file that a bare metal restore writes its performance figures to.
        /// </summary>
        public const string BMROutputLogFile = "BmrOutput.log";
    }
}
