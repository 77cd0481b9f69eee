/*
 * Declares reading a data file at byte offsets and copying its content into a writer of another
 * file. The three Read overloads differ only in the buffer they fill: an IBuffer, a byte array or
 * an IBuffer<byte>. Each returns the count of bytes read, and the caller disposes the reader when
 * done.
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
    public interface IO3EDataFileReader : IDisposable
    {
        // Reads length bytes at the byte offset of the file into the buffer; returns the bytes read.
        ulong Read(IBuffer buffer, ulong offset, ulong length);
        /// <summary>
        /// The offset is a position in the file, not in the buffer, so the array is filled from its
        /// start.
        /// </summary>
        ulong Read(byte[] buffer, ulong offset, ulong length);

        ulong Read(IBuffer<byte> buffer, ulong offset, ulong length);
        /// <summary>
        /// The ranged overload below maps byte ranges directly: sourceOffset 4096, targetOffset 0
        /// and length 8192 copy bytes 4096 to 12287 of this file onto bytes 0 to 8191 of the
        /// writer's file.
        /// </summary>
        void MergeTo(IO3EDataFileWriter writer, CancellationToken cancellationToken);
        // Copies length bytes at sourceOffset of this file to targetOffset of the writer's file.
        void MergeTo(IO3EDataFileWriter writer, ulong sourceOffset, ulong targetOffset, ulong length, CancellationToken cancellationToken);
    }
}
