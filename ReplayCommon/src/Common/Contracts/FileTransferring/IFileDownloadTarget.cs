using System;
using System.IO;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// A remote side from which a file is downloaded in a transmit session: the session is
    /// opened, read in portions, then ended or cancelled.
    /// </summary>
    public interface IFileDownloadTarget
    {
        FileTransmitResponse StartNewFileTransmitSession(FileTransmitRequest fileTransmitRequest);

        Stream ContinueTransmitFile(Guid fileTransmitSessionId, uint bytesToRead);

        void EndTransmitFile(Guid fileTransmitSessionId);

        void CancelTransmitFile(Guid fileTransmitSessionId);
    }
}
