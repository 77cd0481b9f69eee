/*
 * Extends an O3E data file with snapshot handling. Each snapshot file carries a storage server id
 * for itself and for its data file, and can be read at a chosen priority. It has separate entry
 * points for reading and writing special snapshots. It is linked to parent, child and base
 * snapshots, which GetLinkage and SetLinkage read and change.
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
    public interface IO3ESnapshotDataFile : IO3EDataFile, IDisposable
    {
        // The id of the snapshot on the storage server, and of its data file.
        ulong Scid { get; }
        ulong DataFileScid { get; }
        // Reads the snapshot's data with the priority given.
        IO3EDataFileReader StartReading(ReadPriority priority);
        /// <summary>
        /// Special snapshots have their own read and write entry points; the writer returned by
        /// StartWritingSpecialSnapshot also offers Read.
        /// </summary>
        IO3EDataFileReader StartReadingSpecialSnapshot(ReadPriority priority);
        IO3EDataFileWriter StartWritingSpecialSnapshot(ReadPriority priority);
        /// <summary>
        /// Returns the current parent, child and base ids in an O3ELinkageInfo, where 0 means no
        /// link.
        /// </summary>
        O3ELinkageInfo GetLinkage();
        // Sets the parent, child and base snapshot ids; 0 leaves a link as it is.
        void SetLinkage(ulong parentScid, ulong childScid, ulong baseScid);
    }
}
