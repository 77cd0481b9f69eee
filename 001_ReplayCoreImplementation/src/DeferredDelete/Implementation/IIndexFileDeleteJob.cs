/*
 * Gives the index-file delete parent job its own interface type, separate from other parent jobs,
 * while adding nothing to the parent job contract.
 */
using System;
using Replay.Common.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.DvmRepository;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Contracts.Localization;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    /// <summary>
    /// Adds no members, so any IParentBackgroundJob behaviour is all it promises.
    /// </summary>
    public interface IIndexFileDeleteJob : IParentBackgroundJob
    {
    }
}
