using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// The hash of the part of a volume image header that replication keeps equal on both Cores
    /// (the volume image components); a different hash on the target means its metadata must be updated.
    /// </summary>
    public static class ReplicatedMetadataExtensions
    {
        public static string ComputeReplicatedMetadataHash(this IVolumeImage volumeImage)
        {
            if (volumeImage == null)
            {
                throw new ArgumentNullException(nameof(volumeImage));
            }

            var components = volumeImage.VolumeImageComponents;
            if (components == null)
            {
                return string.Empty;
            }

            using (var stream = new MemoryStream())
            using (var sha = SHA256.Create())
            {
                new DataContractSerializer(typeof(VolumeImageComponents)).WriteObject(stream, components);
                stream.Position = 0;
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }
    }
}
