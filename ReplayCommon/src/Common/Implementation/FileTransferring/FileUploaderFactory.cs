using Replay.Common.Contracts.FileTransferring;

namespace Replay.Common.Implementation.FileTransferring
{
    public class FileUploaderFactory : IFileUploaderFactory
    {
        public IFileUploader Create(IFileUploadTarget uploadTarget)
        {
            return new FileUploader(uploadTarget);
        }
    }
}
