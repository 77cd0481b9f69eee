/*
 * Carries the host, port, account and timeout for reaching a Linux machine, serialized under
 * camel-case member names.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The SSH account of a Linux machine.
    /// </summary>
    [DataContract(Name = "linuxCredential", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LinuxCredential
    {
        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "userName")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// The data contract serializer writes a TimeSpan as an xsd duration, for example PT30S for
        /// thirty seconds.
        /// </summary>
        [DataMember(Name = "timeout")]
        public TimeSpan Timeout { get; set; }
    }
}
