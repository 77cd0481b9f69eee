using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Asks the sending side to open a session that transmits one of its files.
    /// </summary>
    [DataContract(Name = "fileTransmitRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileTransmitRequest
    {
        /// <summary>
        /// The name of the file on the sending side.
        /// </summary>
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }
    }
}
