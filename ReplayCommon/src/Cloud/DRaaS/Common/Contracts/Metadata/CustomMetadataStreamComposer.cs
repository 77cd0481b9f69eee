using System.IO;

using Cloud.Common.Communication.Wcf;

namespace Cloud.DRaaS.Common.Contracts.Metadata
{
    /// <summary>
    /// Puts the custom metadata of a volume into the stream that the custom metadata service takes.
    /// </summary>
    public static class CustomMetadataStreamComposer
    {
        public static Stream ComposeCustomMetadataStream(VolumeCustomMetadata volumeCustomMetadata)
        {
            return new MemoryStream(BinarySerializer.Serialize(volumeCustomMetadata), false);
        }

        public static VolumeCustomMetadata DecomposeCustomMetadataStream(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return BinarySerializer.Deserialize<VolumeCustomMetadata>(buffer.ToArray());
            }
        }
    }
}
