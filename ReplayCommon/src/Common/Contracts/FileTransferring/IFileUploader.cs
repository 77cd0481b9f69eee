using System;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.FileTransferring
{
    /// <summary>
    /// Uploads a local file to an upload target.
    /// </summary>
    public interface IFileUploader
    {
        /// <summary>
        /// Starts the upload of the file at the local path; the progress callback gets the bytes sent so far and the
        /// file size.
        /// </summary>
        Task StartUploadFile(FileReceiveRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback);
    }
}
