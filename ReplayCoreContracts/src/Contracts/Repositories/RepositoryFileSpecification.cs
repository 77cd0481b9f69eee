using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// One file (extent) of a DVM repository: its data and metadata folders, its size and, for a
    /// network share, the account that reaches it.
    /// </summary>
    [DataContract]
    public class RepositoryFileSpecification
    {
        public const uint DefaultAverageBytesPerRecord = 8192;
        public const uint DefaultBytesPerSector = 512;

        public RepositoryFileSpecification()
        {
            AverageBytesPerRecord = DefaultAverageBytesPerRecord;
            BytesPerSector = DefaultBytesPerSector;
        }

        [DataMember]
        public string DataPath { get; set; }

        [DataMember]
        public string MetadataPath { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public uint AverageBytesPerRecord { get; set; }

        [DataMember]
        public uint BytesPerSector { get; set; }

        [DataMember]
        public WriteCachingPolicy WriteCachingPolicy { get; set; }

        [DataMember]
        public string NetworkUserName { get; set; }

        [DataMember]
        public string NetworkPassword { get; set; }

        /// <summary>
        /// The folders are to be created on a CIFS share.
        /// </summary>
        [DataMember]
        public bool CreateOnCifs { get; set; }

        /// <summary>
        /// Either folder is a UNC path (\\server\share).
        /// </summary>
        public bool IsNetworkSpecification
        {
            get { return IsUncPath(DataPath) || IsUncPath(MetadataPath); }
        }

        private static bool IsUncPath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\", StringComparison.Ordinal);
        }
    }
}
