using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts.FileTransferring;
using Replay.Logging;

namespace Replay.Common.Implementation.FileTransferring
{
    /// <summary>
    /// Sends a local file to an upload target in portions within one upload session. A failed or cancelled upload
    /// cancels its session on the target.
    /// </summary>
    public class FileUploader : IFileUploader
    {
        /// <summary>
        /// The size of one portion of data sent to the target.
        /// </summary>
        public const int PortionSize = 4 * 1024 * 1024;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IFileUploadTarget _uploadTarget;

        public FileUploader(IFileUploadTarget uploadTarget)
        {
            if (uploadTarget == null)
            {
                throw new ArgumentNullException(nameof(uploadTarget));
            }

            _uploadTarget = uploadTarget;
        }

        public Task StartUploadFile(FileReceiveRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback)
        {
            return Task.Factory.StartNew(() => UploadFile(request, localFilePath, cancellationToken, progressCallback),
                cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void UploadFile(FileReceiveRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback)
        {
            using (var file = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var total = (ulong)file.Length;
                var session = _uploadTarget.StartNewUploadSession(request);
                var sessionId = session.SessionId;
                try
                {
                    ulong sent = 0;
                    var buffer = new byte[PortionSize];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        using (var portion = new MemoryStream(buffer, 0, read, false))
                        {
                            _uploadTarget.ContinueUploadFile(sessionId, (ulong)read, portion);
                        }

                        sent += (ulong)read;
                        if (progressCallback != null)
                        {
                            progressCallback(sent, total);
                        }
                    }

                    _uploadTarget.EndUploadFile(sessionId);
                }
                catch (Exception ex)
                {
                    Logger.DebugException(ex, "Upload of file '{0}' failed, cancelling upload session {1}", request.FileName, sessionId);
                    try
                    {
                        _uploadTarget.CancelUploadFile(sessionId);
                    }
                    catch (Exception cancelEx)
                    {
                        Logger.DebugException(cancelEx, "Cancelling upload session {0} failed", sessionId);
                    }

                    throw;
                }
            }
        }
    }
}
