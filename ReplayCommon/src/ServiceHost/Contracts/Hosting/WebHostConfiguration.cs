using System.Runtime.Serialization;

namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>
    /// One further endpoint of the web server: a folder served at a virtual path.
    /// </summary>
    [DataContract]
    public class WebHostConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string VirtualPath { get; set; }

        [DataMember]
        public string PhysicalPath { get; set; }

        [DataMember]
        public bool DisableDirectoryListing { get; set; }

        [DataMember]
        public bool RequireAuthentication { get; set; }
    }
}
