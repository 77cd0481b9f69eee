/*
 * Declares a disposable merger of file versions: it exposes a byte total and one asynchronous
 * start call that returns the resulting IFileVersion. The call observes a cancellation token and
 * can report progress through a callback that takes two ulong values and a string.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Core.Contracts.Buffers;
using Replay.Core.Contracts.DedupeVolumeManager;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.Indexes;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    public interface IFileVersionMerger : IDisposable
    {
        ulong TotalBytesToProcess { get; }

        /// <summary>
        /// The progress callback defaults to null, so callers may leave it out.
        /// </summary>
        Task<IFileVersion> StartMerge(CancellationToken cancellationToken, Action<ulong, ulong, string> progressCallback = null);
    }
}
