/*
 * Declares how the data readers and writers of a file version are built on top of its index. The
 * normal ones also take compression, deduplication and encryption key choices, while the raw ones
 * take only the index.
 */
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    public interface IFileVersionDataFactory
    {
        IFileVersionDataReader CreateReader(IFileVersionIndexReader indexReader, string encryptionKeyId);

        IFileVersionDataWriter CreateWriter(IFileVersionIndexWriter indexWriter, bool compress, bool dedupe, string encryptionKeyId);

        IFileVersionDataReaderWriter CreateReaderWriter(IFileVersionIndexReaderWriter indexReaderWriter, bool compress, bool dedupe, string encryptionKeyId);

        /// <summary>
        /// OpenForRawRead calls this with an index reader it has just opened, and disposes that
        /// index reader itself if this call throws.
        /// </summary>
        IFileVersionRawDataReader CreateRawReader(IFileVersionIndexReader indexReader);

        IFileVersionRawDataWriter CreateRawWriter(IFileVersionIndexWriter indexWriter);
    }
}
