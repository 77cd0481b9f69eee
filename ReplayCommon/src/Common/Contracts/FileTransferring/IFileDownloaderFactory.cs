/*
 * Makes an IFileDownloader that fetches files from the given download target.
 */
namespace Replay.Common.Contracts.FileTransferring
{
    public interface IFileDownloaderFactory
    {
        IFileDownloader Create(IFileDownloadTarget downloadTarget);
    }
}
