/*
 * Abstract base for report file destinations that holds the target path; the KnownType list lets
 * serialized data name the local, network or cloud subtype.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutoReporting.Destinations
{
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    [KnownType(typeof(LocalFileDestination))]
    [KnownType(typeof(NetworkFileDestination))]
    [KnownType(typeof(CloudFileDestination))]
    public abstract class FileDestination
    {
        [DataMember]
        public string Path { get; set; }
    }
}
