using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// One version of a repository file.
    /// </summary>
    public interface IFileVersion : IDisposable
    {
        ulong Number { get; }

        IFileVersion ParentVersion { get; }

        DateTimeOffset Created { get; }

        DateTimeOffset Modified { get; }

        ulong Size { get; }

        /// <summary>
        /// Capacity of the volume the version holds.
        /// </summary>
        ulong TotalCapacity { get; }

        bool IsCompressed { get; }

        bool IsDeduplicated { get; }

        /// <summary>
        /// The key the version's records are encrypted with; null or empty for none.
        /// </summary>
        string EncryptionKeyId { get; }

        FileVersionStatus Status { get; }

        T ReadCustomMetadata<T>(string name);

        void WriteCustomMetadata<T>(string name, T value);

        IEnumerable<string> GetCustomMetadataKeys();

        /// <summary>
        /// Deletes the version; with ignoreExceptions set a failure is only logged.
        /// </summary>
        void Delete(CancellationToken cancellationToken, bool ignoreExceptions);
    }
}
