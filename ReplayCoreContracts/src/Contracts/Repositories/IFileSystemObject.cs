using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// A directory or file of a repository's file system.
    /// </summary>
    public interface IFileSystemObject : IDisposable
    {
        ulong Id { get; }

        string Name { get; }

        string Path { get; }

        IDirectory Parent { get; }

        DateTimeOffset Created { get; }

        DateTimeOffset Modified { get; }

        T ReadCustomMetadata<T>(string name);

        void WriteCustomMetadata<T>(string name, T value);

        void Load();

        void Load(Action progress);

        void RefreshModificationDate();
    }
}
