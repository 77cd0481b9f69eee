using System;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Diagnostics.Rpfs;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Diagnostics.Converters
{
    /// <summary>
    /// Creates data contract of directory
    /// </summary>
    public class DirectoryConverter : BaseRpfsObjectConverter<DirectoryContract, IDirectory>
    {
        private readonly DvmRepository _repository;

        /// <summary>
        /// Ctor.
        /// </summary>
        public DirectoryConverter(IDirectory fileSystemObject, DvmRepository repository)
            : base(fileSystemObject)
        {
            _repository = repository;
        }

        /// <summary>
        /// Creates contract object with data from internal file system object
        /// </summary>
        /// <param name="contractObject">Object to be filled with data</param>
        protected override void InternalWriteObject(DirectoryContract contractObject)
        {
            // Id and OwnerId are set before the open so a failed read still identifies the
            // directory in the dump.
            contractObject.Id = SourceObject.Id;
            // A directory with no parent gets OwnerId 0.
            contractObject.OwnerId = SourceObject.Parent == null ? 0 : SourceObject.Parent.Id;

            // The directory's data is opened through the repository's recovery point file system
            // by Id, and disposed right after the specification is read.
            using (IRpfsFile file = _repository.Volume.RecoveryPointFileSystem.Open(SourceObject.Id))
            {
                contractObject.Specification = file.ReadDataContract<DirectorySpecification>(false);
            }
        }
    }
}
