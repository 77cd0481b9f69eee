/*
 * Holds the host name reported with a duplicate push install as a serialized data contract member.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class PushInstallDuplicateEventDetailsInfo : EventDetailsInfo
    {
        public PushInstallDuplicateEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores hostName unchanged, so a null argument stays null.
        /// </summary>
        public PushInstallDuplicateEventDetailsInfo(string hostName)
        {
            HostName = hostName;
        }

        [DataMember]
        public string HostName { get; set; }
    }
}
