/*
 * Bundles the switches for a record processing pipeline: compression, encryption and its key, a
 * thread limit, a sequential read-write flag and the device. Under [DataContract] only
 * [DataMember] properties are serialized, so EncryptionKeyId and Device stay with the process that
 * set them while the other five travel.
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
using Replay.Common.O3E.Phantom.Contracts.Diagnostic;
using Replay.Common.O3E.Phantom.Contracts.DvmCompatibility;
using Replay.Common.O3E.Phantom.Contracts.Internal.LockingPolicy;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data.StorageLayerApiTypes;
using Replay.Common.O3E.Phantom.Contracts.Operations.O3E;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Common.O3E.Phantom.Implementation;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Common.O3E.Phantom.Implementation.Internal.DvmCompatibility;
using Replay.Common.O3E.Phantom.Implementation.Internal.LockingPolicy;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Phantom.Contracts
{
    [DataContract]
    public class O3ERecordProcessingPipelineParameters
    {
        [DataMember]
        public bool Compress { get; set; }

        [DataMember]
        public bool Encrypt { get; set; }

        /// <summary>
        /// The property hands out the array itself, so changing its bytes changes them for every
        /// holder of this object.
        /// </summary>
        [DataMember]
        // The key itself, when it was loaded for the pipeline.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "Key bytes")]
        public byte[] EncryptionKey { get; set; }

        /// <summary>
        /// Lacks [DataMember], so a deserialized copy has it null.
        /// </summary>
        public string EncryptionKeyId { get; set; }

        /// <summary>
        /// No default is set, so an instance not filled in has 0 here.
        /// </summary>
        [DataMember]
        public int MaxThreads { get; set; }

        [DataMember]
        public bool SequentialReadWrite { get; set; }
        /// <summary>
        /// Excluded from serialization explicitly; [DataContract] would already leave it out for
        /// lacking [DataMember].
        /// </summary>
        [IgnoreDataMember]
        public IO3EDevice Device { get; set; }
    }
}
