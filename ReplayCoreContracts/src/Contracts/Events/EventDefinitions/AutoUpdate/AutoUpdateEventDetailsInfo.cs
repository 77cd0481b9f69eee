/*
 * Serializable details for auto-update events, holding only the update's version string on top of
 * the shared EventDetailsInfo fields.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.AutoUpdate
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class AutoUpdateEventDetailsInfo : EventDetailsInfo
    {
        public AutoUpdateEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores the version as given, with no parsing or null check.
        /// </summary>
        public AutoUpdateEventDetailsInfo(string version)
        {
            Version = version;
        }

        /// <summary>
        /// The version of the update.
        /// </summary>
        [DataMember]
        public string Version { get; set; }
    }
}
