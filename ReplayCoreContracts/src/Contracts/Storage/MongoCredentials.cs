using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Storage
{
    /// <summary>
    /// A MongoDB user, its password and the database it is defined in.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/storage")]
    public class MongoCredentials
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Database { get; set; }
    }
}
