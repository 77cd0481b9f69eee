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
    public static class O3EConstants
    {
        /// <summary>The fewest processor cores a machine needs to deduplicate its own data before sending it.</summary>
        public const int MinimumNumberOfCoresForClientSideDeduplication = 4;

        /// <summary>Size of an O3E block, the unit that encrypted records are stored in.</summary>
        public const uint BlockSize = 32768;

        /// <summary>Alignment of reads and writes of snapshot files.</summary>
        public const uint DefaultAlignment = 8192;

        /// <summary>Size of the blocks of metadata files.</summary>
        public const uint MetadataBlockSize = 4096;

        /// <summary>Size of one entry of a record lookup table: the length of the stored record.</summary>
        public const uint RecordLookupEntrySize = 4;

        /// <summary>The diagnostics operation that decryption of records is reported under.</summary>
        public const OperationTypes DecryptPerformance = OperationTypes.O3E_DecryptingData;

        public const int WaitServiceToStartTimeoutMinutes = 10;
    }
}
