/*
 * Wraps the log rotation settings in a logging data contract. The property stays null unless it is
 * set.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Logging
{
    [DataContract(Namespace = "http://replay.com/logging")]
    public class LoggingConfiguration
    {
        [DataMember]
        public LogTargetSettings LogTargetSettings { get; set; }
    }
}
