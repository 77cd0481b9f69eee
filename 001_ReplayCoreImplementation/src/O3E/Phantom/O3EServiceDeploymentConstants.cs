namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// File names and commands of deploying the storage server to a machine: the installer packages
    /// shipped in Installers\StorageServer\Linux for each distribution family, the packages that
    /// removal takes off again, and the commands that configure, start and check the service
    /// ("ocards") on Linux.
    /// </summary>
    public static class O3EServiceDeploymentConstants
    {
        /// <summary>
        /// A directory separator as a WQL string literal must write it.
        /// </summary>
        public const string DoubledDirectorySeparatorChar = @"\\";

        /// <summary>
        /// Configures the installed server: {0} repository volume path, {1} key length, {2} journals
        /// path, {3} dictionary file path (paths already quoted for the shell).
        /// </summary>
        public const string ConfigureServerAfterInstallFormat = "/opt/ocarina/bin/ocaconfig --repository {0} --key-length {1} --journals {2} --dictionary {3}";

        public const string StartO3EServiceCommand = "service ocards start";

        public const string CheckServiceStatusCommand = "service ocards status";

        private static readonly string[] _packagesToInstallCentos = { "Storage-Server-el7.x86_64.rpm" };

        private static readonly string[] _packagesToInstallCentos5 = { "Storage-Server-el5.x86_64.rpm" };

        private static readonly string[] _packagesToInstallSuse = { "Storage-Server-suse.x86_64.rpm" };

        private static readonly string[] _packagesToRemoveOnRpmBasedSystems = { "Storage-Server" };

        public static string[] PackagesToInstallCentos
        {
            get { return (string[])_packagesToInstallCentos.Clone(); }
        }

        public static string[] PackagesToInstallCentos5
        {
            get { return (string[])_packagesToInstallCentos5.Clone(); }
        }

        public static string[] PackagesToInstallSuse
        {
            get { return (string[])_packagesToInstallSuse.Clone(); }
        }

        public static string[] PackagesToRemoveOnRpmBasedSystems
        {
            get { return (string[])_packagesToRemoveOnRpmBasedSystems.Clone(); }
        }
    }
}
