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
    public static class O3EConstants
    {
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

        /// <summary>
        /// The fewest processor cores a protected machine must have for the deduplication of its
        /// transfers to run on the machine itself (client side).
        /// </summary>
        public const int MinimumNumberOfCoresForClientSideDeduplication = 4;
    }
}
