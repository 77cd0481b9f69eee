using Replay.Common.Contracts.FileTransferring;

namespace Replay.Common.Implementation.FileTransferring
{
    public class FileDownloaderFactory : IFileDownloaderFactory
    {
        public IFileDownloader Create(IFileDownloadTarget downloadTarget)
        {
            return new FileDownloader(downloadTarget);
        }
    }
}
