namespace Replay.Agent.Contracts.Sql
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// How an agent connects back to the replay engine of the Core.
    /// </summary>
    [DataContract]
    public class ReplayEngineCallbackInfo
    {
        /// <summary>
        /// Gets or sets the IPv4 address of the engine as a number; 0 when the agent determines it.
        /// </summary>
        [DataMember]
        public uint ReplayEngineIpv4Address { get; set; }

        [DataMember]
        public uint ReplayEnginePort { get; set; }

        [DataMember]
        public bool AutomaticallyDetermineReplayEngineAddress { get; set; }

        [DataMember]
        public string SecurityProvider { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
