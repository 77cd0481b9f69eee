/*
 * Copies bytes between two unmanaged addresses by staging them through a managed array, for
 * callers that hold only IntPtr values. The array is at most 1 MiB, so a large copy runs as a loop
 * of chunks and memory use stays bounded.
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
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Diagnostic;
using Replay.Common.O3E.Contracts.DvmCompatibility;
using Replay.Common.O3E.Contracts.O3EFileSystem;
using Replay.Common.O3E.Contracts.O3EFileSystem.Data;
using Replay.Common.O3E.Contracts.Operations.O3E;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Implementation
{
    public static class O3ENative
    {
        /// <summary>Copies length bytes from source to destination.</summary>
        public static void MemoryCopy(IntPtr destination, IntPtr source, uint length)
        {
            // A 3 KB copy gets a 3 KB array, and a 5 MiB copy reuses one 1 MiB array five times. A
            // length of zero gives an empty array and the loop never runs.
            var chunk = new byte[Math.Min(length, 1024u * 1024)];
            uint done = 0;
            while (done < length)
            {
                // The last chunk is cut to what is left, so 2.5 MiB goes as 1 MiB, 1 MiB and 0.5
                // MiB.
                var part = (int)Math.Min((uint)chunk.Length, length - done);
                System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(source, (int)done), chunk, 0, part);
                System.Runtime.InteropServices.Marshal.Copy(chunk, 0, IntPtr.Add(destination, (int)done), part);
                done += (uint)part;
            }
        }
    }
}
