using System;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Raw (stored, still deduplicated and compressed) reading of a file version of a DVM repository.
    /// </summary>
    public static class FileVersionRawReadExtensions
    {
        /// <summary>
        /// Opens the version's index and a raw reader over it; disposing the reader closes the index.
        /// </summary>
        public static IFileVersionRawReader OpenForRawRead(this IFileVersion fileVersion)
        {
            var version = fileVersion as IFileVersionInternal;
            if (version == null)
            {
                throw new ArgumentException("Only file versions of a DVM repository can be read raw", "fileVersion");
            }

            var indexReader = version.Repository.FileVersionIndexManager.OpenIndexForRead(version.Specification.IndexRpfsFileId);
            try
            {
                return new RecoveryPoints.ImplementationDependent.Dvm.DvmFileVersionRawReader(
                    version.Repository.FileVersionDataFactory.CreateRawReader(indexReader), version.Repository.VolumeManager.KeySize);
            }
            catch
            {
                indexReader.Dispose();
                throw;
            }
        }
    }
}
