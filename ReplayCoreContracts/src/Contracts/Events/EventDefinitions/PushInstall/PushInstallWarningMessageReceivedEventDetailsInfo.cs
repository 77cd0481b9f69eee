/*
 * Carries the host name and the warning text received during a push install. Both are data
 * contract members and can be set after creation.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.PushInstall
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class PushInstallWarningMessageReceivedEventDetailsInfo : EventDetailsInfo
    {
        public PushInstallWarningMessageReceivedEventDetailsInfo()
        {
        }

        /// <summary>
        /// Takes both values as given, so either may be null. The host name comes first and the
        /// message second.
        /// </summary>
        public PushInstallWarningMessageReceivedEventDetailsInfo(string hostName, string message)
        {
            HostName = hostName;
            Message = message;
        }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
