/*
 * Copies a file version's number, parent number, size and timestamps into a diagnostic contract
 * object.
 */
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    public class FileVersionConverter : BaseRpfsObjectConverter<FileVersionContract, IFileVersion>
    {
        private readonly DvmRepository _repository;

        public FileVersionConverter(IFileVersion fileVersion, DvmRepository repository) : base(fileVersion)
        {
            _repository = repository;
        }

        protected override void InternalWriteObject(FileVersionContract contractObject)
        {
            contractObject.Number = SourceObject.Number;
            // A version with no parent is written as parent number 0.
            contractObject.ParentNumber = SourceObject.ParentVersion == null ? 0 : SourceObject.ParentVersion.Number;
            contractObject.Size = SourceObject.Size;
            contractObject.Created = SourceObject.Created;
            contractObject.Modified = SourceObject.Modified;
        }
    }
}
