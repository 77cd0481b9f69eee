/*
 * Holds the host name reported with a cancelled push install as a serialized data contract member.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class PushInstallCancelledEventDetailsInfo : EventDetailsInfo
    {
        public PushInstallCancelledEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores hostName as given, with no null or empty check.
        /// </summary>
        public PushInstallCancelledEventDetailsInfo(string hostName)
        {
            HostName = hostName;
        }

        [DataMember]
        public string HostName { get; set; }
    }
}
