using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// The MongoDB users of the core: the administrator, the core's own client and an external client.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/storage")]
    public class MongoCredentialsConfiguration
    {
        [DataMember]
        public MongoCredentials AdministratorCredentials { get; set; }

        [DataMember]
        public MongoCredentials InternalClientCredentials { get; set; }

        [DataMember]
        public MongoCredentials ExternalClientCredentials { get; set; }
    }
}
