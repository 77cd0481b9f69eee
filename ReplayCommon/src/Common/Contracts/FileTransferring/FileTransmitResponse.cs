using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The agent's answer to a file transmit request.
    /// </summary>
    [DataContract(Name = "fileTransmitResponse", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FileTransmitResponse
    {

    }
}
