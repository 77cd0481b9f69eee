/*
 * A data contract holding the options a new file version is written with: the encryption key id,
 * whether compression and dedupe are on, and the total capacity and version size.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// How a new file version is written.
    /// </summary>
    [DataContract]
    public class FileVersionParameters
    {
        [DataMember]
        public string EncryptionKeyId { get; set; }

        [DataMember]
        public bool EnableCompression { get; set; }

        [DataMember]
        public bool EnableDedupe { get; set; }

        [DataMember]
        public ulong TotalCapacity { get; set; }

        [DataMember]
        public ulong VersionSize { get; set; }
    }
}
