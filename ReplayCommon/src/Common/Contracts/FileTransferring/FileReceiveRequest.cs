using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Asks the receiving side to open an upload session for one file.
    /// </summary>
    [DataContract(Name = "fileReceiveRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileReceiveRequest
    {
        /// <summary>
        /// The name the file gets on the receiving side.
        /// </summary>
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }
    }
}
