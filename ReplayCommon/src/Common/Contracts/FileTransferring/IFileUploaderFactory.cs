/*
 * Makes an IFileUploader that sends local files to the given upload target.
 */
namespace Replay.Common.Contracts.FileTransferring
{
    public interface IFileUploaderFactory
    {
        IFileUploader Create(IFileUploadTarget uploadTarget);
    }
}
