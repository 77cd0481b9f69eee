namespace Replay.Core.Contracts.ReplayEngine
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The settings of the replay engine.
    /// </summary>
    [DataContract]
    public class ReplayEngineConfiguration
    {
        /// <summary>
        /// The default settings: port 8007, beside the Core's own 8006 (another one may be taken when it is in use), the machine's default IPv4
        /// address (resolved when the configuration is first read), and mounts for the members of the local
        /// Administrators group.
        /// </summary>
        public ReplayEngineConfiguration()
        {
            Port = DefaultPort;
            PreferablePort = DefaultPort;
            AllowAutomaticallyAssignPort = true;
            MinimumAsyncIOLength = 64 * 1024;
            AgentMountNetworkTimeout = TimeSpan.FromMinutes(5);
            ReceiveBufferSize = 1024 * 1024;
            SendBufferSize = 1024 * 1024;
            NoDelay = true;
            AdministratorsGroupName = DefaultAdministratorsGroupName;
        }

        public const uint DefaultPort = 8007;

        public const string DefaultAdministratorsGroupName = @"BUILTIN\Administrators";

        /// <summary>
        /// Gets or sets the address to listen at; "0.0.0.0" lets the engine choose.
        /// </summary>
        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public bool IsIPAddressAutomaticallyDetermined { get; set; }

        [DataMember]
        public uint Port { get; set; }

        [DataMember]
        public uint PreferablePort { get; set; }

        /// <summary>
        /// Gets or sets whether another port may be taken when the preferable one is in use.
        /// </summary>
        [DataMember]
        public bool AllowAutomaticallyAssignPort { get; set; }

        /// <summary>
        /// Gets or sets the length from which reads are done asynchronously.
        /// </summary>
        [DataMember]
        public uint MinimumAsyncIOLength { get; set; }

        [DataMember]
        public TimeSpan AgentMountNetworkTimeout { get; set; }

        [DataMember]
        public TimeSpan ReadTimeout { get; set; }

        [DataMember]
        public TimeSpan WriteTimeout { get; set; }

        [DataMember]
        public uint ReceiveBufferSize { get; set; }

        [DataMember]
        public uint SendBufferSize { get; set; }

        [DataMember]
        public bool NoDelay { get; set; }

        /// <summary>
        /// Gets or sets the group whose members may mount every volume image.
        /// </summary>
        [DataMember]
        public string AdministratorsGroupName { get; set; }
    }
}
