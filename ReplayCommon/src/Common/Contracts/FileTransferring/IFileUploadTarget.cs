using System;
using System.IO;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The side that receives uploaded files in sessions: a session is opened, takes the data in portions and is ended,
    /// or cancelled.
    /// </summary>
    public interface IFileUploadTarget
    {
        FileReceiveResponse StartNewUploadSession(FileReceiveRequest fileUploadRequest);

        void ContinueUploadFile(Guid uploadSessionId, ulong dataSize, Stream dataStream);

        void EndUploadFile(Guid uploadSessionId);

        void CancelUploadFile(Guid uploadSessionId);
    }
}
