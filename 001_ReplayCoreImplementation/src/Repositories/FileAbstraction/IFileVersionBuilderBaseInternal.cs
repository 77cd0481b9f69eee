/*
 * Declares what a version builder exposes internally besides the public builder contract: the
 * owning file and the new version, flags for disposal and commit, the key size, named typed custom
 * metadata, and Commit or Flush, each returning the version.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Data;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction
{
    public interface IFileVersionBuilderBaseInternal : IFileVersionBuilderBase
    {
        File File { get; }

        IFileVersionInternal NewVersion { get; set; }

        bool NeedsDispose { get; set; }

        bool Committed { get; set; }

        uint KeySize { get; }

        T ReadCustomMetadata<T>(String name);

        void WriteCustomMetadata<T>(String name, T value);

        IFileVersion Commit();

        IFileVersion Flush();
    }
}
