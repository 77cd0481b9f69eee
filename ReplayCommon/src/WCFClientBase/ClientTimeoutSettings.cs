using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// How long a client waits to connect and for each read or write on its connection.
    /// </summary>
    [DataContract(Name = "clientTimeoutSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ClientTimeoutSettings
    {
        public static readonly TimeSpan DefaultConnectionTimeout = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan DefaultReadWriteTimeout = TimeSpan.FromMinutes(10);

        public ClientTimeoutSettings()
        {
            ConnectionTimeout = DefaultConnectionTimeout;
            ReadWriteTimeout = DefaultReadWriteTimeout;
        }

        [DataMember(Name = "connectionTimeout")]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember(Name = "readWriteTimeout")]
        public TimeSpan ReadWriteTimeout { get; set; }
    }
}
