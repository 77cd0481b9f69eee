/*
 * One range of a physical disk's metadata sectors, with its bytes kept deflate-compressed;
 * SetContentsAndCompress turns raw sector bytes into CompressedContents.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A range of metadata sectors of a physical disk (in 512-byte sectors) and their contents,
    /// kept deflate-compressed.
    /// </summary>
    [DataContract(Name = "volumePhysicalDiskMetadataSectorRange", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumePhysicalDiskMetadataSectorRange
    {
        [DataMember(Name = "sectorOffset", Order = 1)]
        public ulong SectorOffset { get; set; }

        [DataMember(Name = "sectorLength", Order = 2)]
        public ulong SectorLength { get; set; }

        [DataMember(Name = "compressedContents", Order = 3)]
        public byte[] CompressedContents { get; set; }

        /// <summary>
        /// Compresses the whole array into a fresh byte array and replaces any earlier
        /// CompressedContents.
        /// </summary>
        public void SetContentsAndCompress(byte[] contents)
        {
            // A null array clears the contents instead of compressing.
            if (contents == null)
            {
                CompressedContents = null;
                return;
            }

            using (var output = new MemoryStream())
            {
                // The inner using must end before ToArray, since only disposing the deflate stream
                // writes its last block into output.
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                {
                    deflate.Write(contents, 0, contents.Length);
                }

                CompressedContents = output.ToArray();
            }
        }
    }
}
