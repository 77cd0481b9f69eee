using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutoReporting.Destinations
{
    /// <summary>
    /// A folder (Path) in a container of a cloud account.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    public class CloudFileDestination : FileDestination
    {
        [DataMember]
        public Guid AccountId { get; set; }

        [DataMember]
        public string ContainerName { get; set; }
    }
}
