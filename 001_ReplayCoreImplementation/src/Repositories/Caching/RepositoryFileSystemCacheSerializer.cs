/*
 * Saves and restores a CachedDirectory tree as a flat sequence of protobuf records, each with a
 * fixed 4-byte length prefix. A directory is written as its record, its subdirectory count and its
 * file count, then each file, then each subdirectory recursively, depth first. Each file is
 * written as its record, its metadata, its version count and then each version entry. The reader
 * consumes records in exactly this order and uses the counts to know how many follow, so any
 * change to one side must be mirrored on the other. For example, a root with one two-version file
 * and one empty subdirectory gives: root, 1, 1, file, metadata, 2, version, version, subdirectory,
 * 0, 0.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using ProtoBuf;
using ProtoBuf.Meta;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;

namespace Replay.Core.Implementation.Repositories.Caching
{
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Protobuf", Justification = "It`s a name of library")]
    public class RepositoryFileSystemCacheSerializer
    {
        public RepositoryFileSystemCacheSerializer()
        {
            // Every record goes through this shared protobuf type model, which decides how each
            // contract type is encoded.
            TypeModel = ProtoBufTypeModel.TypeModel;
        }

        TypeModel TypeModel { get; set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to catch all exceptions")]
        public void WriteCachedDirectory(CachedDirectory cachedDirectory, string filePath)
        {
            using (var filestream = File.Create(filePath))
            {
                WriteDirecoryToStream(cachedDirectory, filestream);
            }
        }

        public CachedDirectory ReadCachedDirectory(string filePath)
        {
            using (var filestream = File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                return ReadDiretoryFromStream(filestream);
            }
        }

        /// <summary>
        /// The counts are written before any child because ReadDiretoryFromStream needs them to
        /// know how many file and subdirectory records follow.
        /// </summary>
        void WriteDirecoryToStream(CachedDirectory cachedDirectory, Stream stream)
        {
            // Only specification and id travel in this record; the children follow as separate
            // records.
            TypeModel.SerializeWithLengthPrefix(stream, cachedDirectory, typeof(CachedDirectory), PrefixStyle.Fixed32, 0);
            TypeModel.SerializeWithLengthPrefix(stream, cachedDirectory.Subdirectories.Count, typeof(int), PrefixStyle.Fixed32, 0);
            TypeModel.SerializeWithLengthPrefix(stream, cachedDirectory.Files.Count, typeof(int), PrefixStyle.Fixed32, 0);
            stream.Flush();

            WriteFilesForDirecory(cachedDirectory, stream);

            foreach (var subDir in cachedDirectory.Subdirectories)
            {
                WriteDirecoryToStream(subDir, stream);
            }
        }

        void WriteFilesForDirecory(CachedDirectory cachedDirectory, Stream stream)
        {
            foreach (var file in cachedDirectory.Files)
            {
                TypeModel.SerializeWithLengthPrefix(stream, file, typeof(CachedFile), PrefixStyle.Fixed32, 0);
                // Metadata gets its own record because the CachedFile record holds only the id.
                TypeModel.SerializeWithLengthPrefix(stream, file.Specification.Metadata, typeof(MetadataSpecification), PrefixStyle.Fixed32, 0);
                TypeModel.SerializeWithLengthPrefix(stream, file.Specification.Versions.Count, typeof(int), PrefixStyle.Fixed32, 0);
                stream.Flush();

                foreach (var version in file.Specification.Versions)
                {
                    TypeModel.SerializeWithLengthPrefix(stream, version, typeof(FileVersionEntry), PrefixStyle.Fixed32, 0);
                    stream.Flush();
                }
            }
        }

        CachedDirectory ReadDiretoryFromStream(Stream stream)
        {
            // Reads the directory record and both counts first, mirroring WriteDirecoryToStream;
            // recursion depth equals the tree depth.
            var cachedDirectory = (CachedDirectory)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(CachedDirectory), PrefixStyle.Fixed32, 0);
            var subDirCount = (int)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(int), PrefixStyle.Fixed32, 0);
            var filesCount = (int)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(int), PrefixStyle.Fixed32, 0);

            ReadFilesForDirecory(cachedDirectory, stream, filesCount);

            for (var i = 0; i < subDirCount; i++)
            {
                // Each recursive call consumes the whole subtree of one child before the next
                // sibling is read.
                cachedDirectory.Subdirectories.Add(ReadDiretoryFromStream(stream));
            }

            return cachedDirectory;
        }

        void ReadFilesForDirecory(CachedDirectory cachedDirectory, Stream stream, int filesCount)
        {
            for (var i = 0; i < filesCount; i++)
            {
                var file = (CachedFile)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(CachedFile), PrefixStyle.Fixed32, 0);
                // Restores the metadata onto the file's existing Specification, since the file
                // record itself carries only the id.
                file.Specification.Metadata = (MetadataSpecification)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(MetadataSpecification), PrefixStyle.Fixed32, 0);

                var fileVersionsCount = (int)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(int), PrefixStyle.Fixed32, 0);

                for (var j = 0; j < fileVersionsCount; j++)
                {
                    var fileVersion = (FileVersionEntry)TypeModel.DeserializeWithLengthPrefix(stream, null, typeof(FileVersionEntry), PrefixStyle.Fixed32, 0);
                    // Entries are appended in write order, which preserves the saved version
                    // order.
                    file.Specification.Versions.Add(fileVersion);
                }

                cachedDirectory.Files.Add(file);
            }
        }
    }
}
