/*
 * Wraps one MSFT_Volume WMI object: reads its properties from that object and formats it through
 * the provider's shared Invoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// An MSFT_Volume.
    /// </summary>
    internal sealed class MsftVolume : IMsftVolume
    {
        /// <summary>
        /// This is the WMI object the volume was read from; its property values are those of that
        /// query.
        /// </summary>
        private readonly ManagementObject _volume;

        public MsftVolume(ManagementObject volume)
        {
            _volume = volume;
        }

        public string FileSystemLabel
        {
            get { return (string)_volume["FileSystemLabel"]; }
        }

        public MsftVolumeSummary GetVolumeSummary()
        {
            // Convert.ToUInt64 turns a null property into 0 rather than throwing.
            return new MsftVolumeSummary
            {
                VolumeId = (string)_volume["UniqueId"],
                FileSystemLabel = FileSystemLabel,
                Size = Convert.ToUInt64(_volume["Size"], CultureInfo.InvariantCulture),
                SizeRemaining = Convert.ToUInt64(_volume["SizeRemaining"], CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Formats the volume as NTFS with the label (all its data is lost).
        /// </summary>
        public void Format(string fileSystemLabel)
        {
            // Full false asks for a quick format. A non-zero return code comes back as
            // MsftException from Invoke.
            MsftStorageObjectsProvider.Invoke(_volume, "Format", new Dictionary<string, object>
            {
                { "FileSystem", "NTFS" },
                { "FileSystemLabel", fileSystemLabel },
                { "Full", false },
                { "Force", true }
            });
        }
    }
}
