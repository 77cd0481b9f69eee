/*
 * A file destination that adds nothing to the inherited Path.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutoReporting.Destinations
{
    [DataContract(Namespace = "http://replay.com/autoreporting")]
    public class LocalFileDestination : FileDestination
    {
    }
}
