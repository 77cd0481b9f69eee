namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// The settings the host starts with.
    /// </summary>
    public class ServiceHostConfiguration
    {
        /// <summary>
        /// The base address of the services, such as http://localhost:8006/apprecovery.
        /// </summary>
        public string ServiceBaseAddress { get; set; }

        /// <summary>
        /// The folder that holds the configuration, the certificates and the logs.
        /// </summary>
        public string DataFolder { get; set; }
    }
}
