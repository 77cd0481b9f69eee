/*
 * Defines a device inside a storage group: its name, root directory and parent group, path
 * existence checks, opening directories and a free-space check. The device is IDisposable, so
 * whoever obtains one calls Dispose when finished.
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
using Replay.Common.O3E.Contracts.Storage.Data;
using Replay.Common.O3E.Implementation;
using Replay.Common.O3E.Implementation.Internal;
using Replay.Common.O3E.Implementation.Internal.DvmCompatibility;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Common.O3E.Contracts.Storage
{
    public interface IO3EDevice : IDisposable
    {
        string Name { get; }
        IO3EDirectory RootDirectory { get; }
        IO3EStorageGroup ParentStorageGroup { get; }
        /// <summary>
        /// Both flags default to false, so a plain call asks neither to create the directory nor to
        /// limit the listing to visible subdirectories.
        /// </summary>
        IO3EDirectory OpenDirectory(string fullPath, bool makeIfNotExist = false, bool visibleSubdirectoriesOnly = false);
        bool DirectoryExists(string fullPath);
        bool FileExists(string fullPath);
        /// <summary>
        /// This returns nothing, so a lack of free space can only be reported by throwing.
        /// </summary>
        void CheckForFreeSpace();
    }
}
