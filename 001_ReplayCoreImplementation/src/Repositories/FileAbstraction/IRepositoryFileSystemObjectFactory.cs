/*
 * Declares how directory, file and file version objects are created for a repository from the ids
 * of their RPFS files, plus a step run to prepare the repository file system for mounting.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories.Caching;
using Replay.Core.Contracts.Repositories.Caching;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IRepositoryFileSystemObjectFactory
    {
        void PrepareRepositoryFileSystemForMount(IDvmRepository repository);

        IDirectory CreateDirectory(IDvmRepository repository, IDirectory parent, ulong rpfsFileId);

        IFile CreateFile(IDvmRepository repository, IDirectory parent, ulong rpfsFileId);

        /// <summary>
        /// baseRpfsFileId is 0 when a caller passes none.
        /// </summary>
        IFileVersion CreateFileVersion(IDvmRepository repository, IFile file, ulong rpfsFileId, ulong baseRpfsFileId = 0);
    }
}
