/*
 * A file destination for a network path that adds a user name and a password as data members.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutoReporting.Destinations
{
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    public class NetworkFileDestination : FileDestination
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
