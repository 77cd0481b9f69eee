/*
 * Declares what directories and files have in common: id, name, path, parent, timestamps,
 * disposal, named custom metadata, and loading with or without a progress callback.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A directory or file of a repository's file system.
    /// </summary>
    public interface IFileSystemObject : IDisposable, ICustomMetadataReader, ICustomMetadataWriter
    {
        ulong Id { get; }

        string Name { get; }

        string Path { get; }

        IDirectory Parent { get; }

        DateTimeOffset Created { get; }

        DateTimeOffset Modified { get; }

        void Load();

        void Load(Action progress);

        void RefreshModificationDate();
    }
}
