using System;
using Common.Contracts;
using Core.Contracts.BackgroundJobs;
using Core.Contracts.DeferredDelete;
using Core.Contracts.Events;
using Core.Contracts.Events.EventDefinitions.DvmRepository;
using Core.Contracts.Repositories;
using Core.Contracts.Utilities;
using Core.Implementation.BackgroundJobs;
using Core.Implementation.DeferredDelete.Contracts;
using Core.Implementation.DeferredDelete.Contracts.Localization;
using Core.Implementation.Repositories;
using Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    public interface IIndexFileDeleteJob : IParentBackgroundJob
    {
        IndexFileDeleteJobRequest Request { get; }
    }
}
