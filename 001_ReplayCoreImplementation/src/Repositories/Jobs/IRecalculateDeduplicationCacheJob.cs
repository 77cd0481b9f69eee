/*
 * Declares a child job for recalculating the deduplication cache. It adds nothing to
 * IChildBackgroundJob and only marks the job type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IRecalculateDeduplicationCacheJob : IChildBackgroundJob
    {
    }
}
