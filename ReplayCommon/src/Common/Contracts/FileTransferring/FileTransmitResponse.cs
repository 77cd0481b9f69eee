using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The session opened to transmit a file, and the size of that file.
    /// </summary>
    [DataContract(Name = "fileTransmitResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileTransmitResponse
    {
        [DataMember(Name = "sessionId")]
        public Guid SessionId { get; set; }

        [DataMember(Name = "fileSize")]
        public ulong FileSize { get; set; }
    }
}
