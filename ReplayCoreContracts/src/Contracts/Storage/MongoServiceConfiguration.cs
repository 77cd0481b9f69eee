using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// The local MongoDB service that the core runs for its storage.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/storage")]
    public class MongoServiceConfiguration
    {
        public const int DefaultLocalPort = 27017;

        public MongoServiceConfiguration()
        {
            LocalPort = DefaultLocalPort;
        }

        [DataMember]
        public string ServiceName { get; set; }

        [DataMember]
        public int LocalPort { get; set; }
    }
}
