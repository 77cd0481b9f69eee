using System.Runtime.Serialization;

namespace Replay.Core.Contracts.HyperV.RelatedServers
{
    /// <summary>
    /// The servers a volume of a Hyper-V virtual machine depends on.
    /// </summary>
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeRelatedServers
    {
        public VolumeRelatedServers()
        {
            ServersInfoCollection = new ServerInfoCollection();
        }

        [DataMember]
        public string VolumeGuidName { get; set; }

        [DataMember]
        public ServerInfoCollection ServersInfoCollection { get; set; }

        [DataMember]
        public ServerRelationType RelationType { get; set; }
    }
}
