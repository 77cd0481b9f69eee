/*
 * Declares a repository job contract that, beyond IRepositoryJob, tells callers which repository
 * it works on and whether its in-memory snapshots still count as valid.
 */
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    public interface IO3EPhantomRepositoryReanimateJob : IRepositoryJob
    {
        Guid RepositoryId { get; }

        /// <summary>
        /// A read-only flag; the contract says nothing of when it changes.
        /// </summary>
        bool SnapshotsInMemoryValid { get; }
    }
}
