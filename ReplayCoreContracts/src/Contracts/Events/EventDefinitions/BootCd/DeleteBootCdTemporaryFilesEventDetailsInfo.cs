using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.BootCd
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class DeleteBootCdTemporaryFilesEventDetailsInfo : EventDetailsInfo
    {
        /// <summary>
        /// The boot CD whose temporary files are deleted.
        /// </summary>
        [DataMember]
        public string BootCdFilePath { get; set; }

        /// <summary>
        /// The temporary folder cleared.
        /// </summary>
        [DataMember]
        public string CurrentTemporaryPath { get; set; }
    }
}
