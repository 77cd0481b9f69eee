using System;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Downloads a file of a download target to a local file.
    /// </summary>
    public interface IFileDownloader
    {
        /// <summary>
        /// Starts the download of the file to the local path; the progress callback gets the bytes received so far
        /// and the file size.
        /// </summary>
        Task StartDownloadFile(FileTransmitRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback);
    }
}
