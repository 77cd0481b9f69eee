/*
 * Holds the host name reported with a failed push install as a serialized data contract member.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class PushInstallFailedEventDetailsInfo : EventDetailsInfo
    {
        public PushInstallFailedEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores hostName as given, with no null or empty check.
        /// </summary>
        public PushInstallFailedEventDetailsInfo(string hostName)
        {
            HostName = hostName;
        }

        [DataMember]
        public string HostName { get; set; }
    }
}
