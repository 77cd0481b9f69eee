using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// The base address of the web server and the further endpoints (static folders) it serves below it.
    /// </summary>
    [DataContract]
    public class WebServerConfiguration
    {
        public WebServerConfiguration()
        {
            SecondaryEndpoints = new List<WebHostConfiguration>();
        }

        [DataMember]
        public Uri ServiceBaseAddress { get; set; }

        [DataMember]
        public List<WebHostConfiguration> SecondaryEndpoints { get; set; }
    }
}
