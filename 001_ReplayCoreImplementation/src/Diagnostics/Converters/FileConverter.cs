/*
 * Fills a FileContract from an IFile by copying its id and its parent's id, then opening that id
 * in the repository volume's recovery point file system and reading the file's FileSpecification
 * from it.
 */
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    public class FileConverter : BaseRpfsObjectConverter<FileContract, IFile>
    {
        private readonly DvmRepository _repository;

        public FileConverter(IFile fileSystemObject, DvmRepository repository) : base(fileSystemObject)
        {
            _repository = repository;
        }

        protected override void InternalWriteObject(FileContract contractObject)
        {
            contractObject.Id = SourceObject.Id;
            // A file with no parent gets owner id 0.
            contractObject.OwnerId = SourceObject.Parent == null ? 0 : SourceObject.Parent.Id;

            // The using block disposes the opened file once the specification has been read, even
            // if the read throws.
            using (IRpfsFile fileStream = _repository.Volume.RecoveryPointFileSystem.Open(SourceObject.Id))
            {
                contractObject.Specification = fileStream.ReadDataContract<FileSpecification>(false);
            }
        }
    }
}
