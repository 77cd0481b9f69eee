using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Data
{
    /// <summary>
    /// Factory implementation for <see cref="IFileVersionDataFactory"/>
    /// </summary>
    public class FileVersionDataFactory : IFileVersionDataFactory
    {
        private readonly IDvmRepositoryInternal _repositoryInternal;

        /// <summary>
        /// Constructor for the <see cref="FileVersionDataFactory"/> class
        /// </summary>
        /// <param name="repositoryInternal">The repository housing the data</param>
        public FileVersionDataFactory(IDvmRepositoryInternal repositoryInternal)
        {
            _repositoryInternal = repositoryInternal;
        }

        /// <summary>
        /// Creates an <see cref="IFileVersionDataReader"/> object
        /// </summary>
        /// <param name="indexReader">The underlying index reader for the file version</param>
        /// <param name="encryptionKeyId">The ID for the encryption key to use to decrypt configuration and data</param>
        /// <returns>An <see cref="IFileVersionDataReader"/> object to read the file version</returns>
        public IFileVersionDataReader CreateReader(IFileVersionIndexReader indexReader, string encryptionKeyId)
        {
            // The key is looked up before construction. If the lookup throws, no reader exists and
            // the index reader stays with the caller.
            return new FileVersionDataReader(_repositoryInternal, indexReader, LookupEncryptionKey(encryptionKeyId));
        }

        /// <summary>
        /// Creates an <see cref="IFileVersionDataWriter"/> object
        /// </summary>
        /// <param name="indexWriter">The underlying index writer for the file version</param>
        /// <param name="compress">Whether to compress the generated data</param>
        /// <param name="dedupe">Whether to de-dupe the generated data</param>
        /// <param name="encryptionKeyId">The ID for the encryption key to use to encrypt configuration and data</param>
        /// <returns>An <see cref="IFileVersionDataReader"/> object to write to the file version</returns>
        public IFileVersionDataWriter CreateWriter(IFileVersionIndexWriter indexWriter, bool compress, bool dedupe, string encryptionKeyId)
        {
            Modes writeModes = GetWriteModes(compress, dedupe);
            // Same order as CreateReader: a missing key throws before a writer takes ownership of
            // indexWriter.
            return new FileVersionDataWriter(_repositoryInternal, indexWriter, LookupEncryptionKey(encryptionKeyId), writeModes);
        }

        /// <summary>
        /// Creates an <see cref="IFileVersionDataReaderWriter"/> object
        /// </summary>
        /// <param name="indexReaderWriter">The underlying index reader/writer for the file version</param>
        /// <param name="compress">Whether to compress the generated data</param>
        /// <param name="dedupe">Whether to de-dupe the generated data</param>
        /// <param name="encryptionKeyId">The ID for the encryption key to use to en/decrypt configuration and data</param>
        /// <returns>An <see cref="IFileVersionDataReader"/> object to read and write to the file version</returns>
        public IFileVersionDataReaderWriter CreateReaderWriter(IFileVersionIndexReaderWriter indexReaderWriter, bool compress, bool dedupe, string encryptionKeyId)
        {
            Modes writeModes = GetWriteModes(compress, dedupe);
            return new FileVersionDataReaderWriter(_repositoryInternal, indexReaderWriter, LookupEncryptionKey(encryptionKeyId), writeModes);
        }

        /// <summary>
        /// Raw readers and writers take no encryption key or write modes.
        /// </summary>
        public IFileVersionRawDataReader CreateRawReader(IFileVersionIndexReader indexReader)
        {
            return new FileVersionRawDataReader(_repositoryInternal, indexReader);
        }

        public IFileVersionRawDataWriter CreateRawWriter(IFileVersionIndexWriter indexWriter)
        {
            return new FileVersionRawDataWriter(_repositoryInternal, indexWriter);
        }

        // Return the write modes as defined in the DVM based on the supplied Compress/Dedupe booleans
        private static Modes GetWriteModes(bool compress, bool dedupe)
        {
            // Both flags false gives no modes. Both true gives Compress | Deduplicate.
            Modes writeModes = 0;
            if (compress) writeModes |= Modes.Compress;
            if (dedupe) writeModes |= Modes.Deduplicate;
            return writeModes;
        }

        // Helper function to load the encryptionKeyId out of the repository if it's specified
        // Both the FileVersionDataReader and FileVersionDataWriter do this so it's made sense as a helper function
        private EncryptionKeyPrivate LookupEncryptionKey(string keyId)
        {
            // A null or empty key ID means unencrypted data, shown by a null key.
            if (string.IsNullOrEmpty(keyId)) return null;

            EncryptionKeyPrivate encryptionKeyPrivate = _repositoryInternal.KeyService.LoadKey(keyId);
            // A key ID that is given but not found fails here, so the data is never handled
            // without the requested key.
            if (encryptionKeyPrivate == null) throw new System.IO.InvalidDataException(RepositoriesLocalization.EncryptionKeyDoesNotExist);

            return encryptionKeyPrivate;
        }
    }
}
