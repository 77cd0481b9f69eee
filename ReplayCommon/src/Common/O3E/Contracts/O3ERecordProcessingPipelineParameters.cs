/*
 * Holds the settings for processing records: whether to compress and encrypt, which key to use,
 * whether the records are in DVM form, how many threads to use and whether reads and writes run in
 * sequence. The class is a data contract. The flags, the key id and the thread count are
 * serialized. The key bytes and the device are marked to be ignored, so the receiving side must
 * set them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Contracts
{
    [DataContract]
    public class O3ERecordProcessingPipelineParameters
    {
        [DataMember]
        public bool Compress { get; set; }

        [DataMember]
        public bool Encrypt { get; set; }

        /// <summary>
        /// Only the key's id is serialized. The key data stays in EncryptionKey, which the
        /// serializer skips.
        /// </summary>
        [DataMember]
        public string EncryptionKeyId { get; set; }

        /// <summary>
        /// The key data of the key named by <see cref="EncryptionKeyId"/>.
        /// </summary>
        [IgnoreDataMember]
        public byte[] EncryptionKey { get; set; }

        /// <summary>
        /// Whether the records are in the form of DVM repositories (and archives) rather than of the storage server.
        /// </summary>
        [DataMember]
        public bool WorkWithDvmInsteadOfO3E { get; set; }

        /// <summary>
        /// No range or default is enforced here, so an unset value stays 0.
        /// </summary>
        [DataMember]
        public int MaxThreads { get; set; }

        [DataMember]
        public bool SequentialReadWrite { get; set; }
        /// <summary>
        /// This is set at run time. Because the serializer ignores it, a deserialized instance has
        /// it null until a caller assigns a device.
        /// </summary>
        [IgnoreDataMember]
        public IO3EDevice Device { get; set; }
    }
}
