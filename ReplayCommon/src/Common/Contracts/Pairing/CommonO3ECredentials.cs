using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Pairing
{
    /// <summary>
    /// The credentials of a deduplication storage server that the Core hands to an agent when pairing, so
    /// that the agent can send its data straight to that server.
    /// </summary>
    [DataContract(Name = "commonO3ECredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CommonO3ECredentials
    {
        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "user")]
        public string User { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }
}
