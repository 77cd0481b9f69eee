using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Asks the agent to open a session that sends one of its files.
    /// </summary>
    [DataContract(Name = "fileTransmitRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileTransmitRequest
    {
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }
    }
}
