using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The upload session the receiving side opened for a file; the data and the end of the upload name it.
    /// </summary>
    [DataContract(Name = "fileReceiveResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileReceiveResponse
    {
        [DataMember(Name = "sessionId")]
        public Guid SessionId { get; set; }
    }
}
