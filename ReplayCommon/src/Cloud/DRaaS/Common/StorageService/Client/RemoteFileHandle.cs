using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    /// <summary>
    /// A file opened on the cloud storage service, as the service answers an open.
    /// </summary>
    [DataContract]
    public class RemoteFileHandle : IRemoteFileHandle
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string HandleId { get; set; }

        [DataMember]
        public ulong Size { get; set; }
    }
}
