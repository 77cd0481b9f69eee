/*
 * Declares a chain of file version infos that can be grouped by creation time. It can also delete
 * one info as the duplicate of another under a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IFileVersionsInfoChain
    {
        /// <summary>
        /// Each group's key is the shared DateTime, so several infos in one group share a creation
        /// time.
        /// </summary>
        IEnumerable<IGrouping<DateTime, FileVersionInfo>> GroupByCreatedTime();

        void DeleteDuplicate(FileVersionInfo original, FileVersionInfo duplicate, CancellationToken cancellationToken);
    }
}
