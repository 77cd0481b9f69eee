using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts.FileTransferring;
using Replay.Logging;

namespace Replay.Common.Implementation.FileTransferring
{
    /// <summary>
    /// Receives a file of a download target in portions within one transmit session and writes it to a local file.
    /// A failed or cancelled download cancels its session on the target and deletes the partial local file.
    /// </summary>
    public class FileDownloader : IFileDownloader
    {
        /// <summary>
        /// The size of one portion of data asked of the target.
        /// </summary>
        public const uint PortionSize = 4 * 1024 * 1024;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IFileDownloadTarget _downloadTarget;

        public FileDownloader(IFileDownloadTarget downloadTarget)
        {
            if (downloadTarget == null)
            {
                throw new ArgumentNullException(nameof(downloadTarget));
            }

            _downloadTarget = downloadTarget;
        }

        public Task StartDownloadFile(FileTransmitRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback)
        {
            return Task.Factory.StartNew(() => DownloadFile(request, localFilePath, cancellationToken, progressCallback),
                cancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void DownloadFile(FileTransmitRequest request, string localFilePath, CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback)
        {
            var directory = Path.GetDirectoryName(localFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var session = _downloadTarget.StartNewFileTransmitSession(request);
            var sessionId = session.SessionId;
            var total = session.FileSize;
            try
            {
                using (var file = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    ulong received = 0;
                    var buffer = new byte[81920];
                    while (received < total)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var toRead = (uint)Math.Min(PortionSize, total - received);
                        long portionLength = 0;
                        using (var portion = _downloadTarget.ContinueTransmitFile(sessionId, toRead))
                        {
                            int read;
                            while ((read = portion.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                file.Write(buffer, 0, read);
                                portionLength += read;
                            }
                        }

                        if (portionLength == 0)
                        {
                            throw new IOException(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                "The file '{0}' ended after {1} of {2} bytes.", request.FileName, received, total));
                        }

                        received += (ulong)portionLength;
                        if (progressCallback != null)
                        {
                            progressCallback(received, total);
                        }
                    }
                }

                _downloadTarget.EndTransmitFile(sessionId);
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Download of file '{0}' failed, cancelling transmit session {1}", request.FileName, sessionId);
                try
                {
                    _downloadTarget.CancelTransmitFile(sessionId);
                }
                catch (Exception cancelEx)
                {
                    Logger.DebugException(cancelEx, "Cancelling transmit session {0} failed", sessionId);
                }

                try
                {
                    File.Delete(localFilePath);
                }
                catch (Exception deleteEx)
                {
                    Logger.DebugException(deleteEx, "Deleting the partial file '{0}' failed", localFilePath);
                }

                throw;
            }
        }
    }
}
