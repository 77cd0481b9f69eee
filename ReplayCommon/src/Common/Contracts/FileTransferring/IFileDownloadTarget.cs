using System;
using System.IO;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// The side that sends its files in sessions: a session is opened, gives the data in portions and is ended,
    /// or cancelled.
    /// </summary>
    public interface IFileDownloadTarget
    {
        FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest fileTransmitRequest);

        /// <summary>
        /// Reads the next portion of at most bytesToRead bytes; an empty stream at the end of the file.
        /// </summary>
        Stream ContinueTransmitFile(Guid fileTransmitSessionId, uint bytesToRead);

        void EndTransmitFile(Guid fileTransmitSessionId);

        void CancelTransmitFile(Guid fileTransmitSessionId);
    }
}
