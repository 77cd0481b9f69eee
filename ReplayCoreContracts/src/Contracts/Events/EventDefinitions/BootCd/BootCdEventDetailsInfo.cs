/*
 * Serializable payload shared by the boot CD events, holding only the ISO file path alongside the
 * base EventDetailsInfo fields.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class BootCdEventDetailsInfo : EventDetailsInfo
    {
        public BootCdEventDetailsInfo()
        {
        }

        /// <summary>
        /// Stores the path as given, without validation.
        /// </summary>
        public BootCdEventDetailsInfo(string isoFilePath)
        {
            IsoFilePath = isoFilePath;
        }

        /// <summary>
        /// The ISO file of the boot CD.
        /// </summary>
        [DataMember]
        public string IsoFilePath { get; set; }
    }
}
