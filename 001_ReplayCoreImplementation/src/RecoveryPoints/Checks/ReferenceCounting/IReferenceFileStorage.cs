/*
 * Disposable storage over a repository file that holds ulong values at long offsets. It also
 * supports flush, closing the handle, initialization and invalid marks per offset.
 */
using System;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.RecoveryPoints.Checks.ReferenceCounting
{
    public interface IReferenceFileStorage : IDisposable
    {
        IRepositoryFile RepositoryFile { get; }

        ulong Read(long offset);
        long Length();
        void Write(long offset, ulong value);
        void Flush();
        void CloseHandle();
        void InitializeStorage();

        bool IsInvalid(ulong offset);
        void SetInvalid(ulong offset);
    }
}
