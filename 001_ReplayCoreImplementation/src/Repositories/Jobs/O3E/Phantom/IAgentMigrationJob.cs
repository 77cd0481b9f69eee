using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.R3.Migration;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.Migration;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Core.Implementation.O3E.Phantom.Migration;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    public interface IAgentMigrationJob : IBackgroundJob
    {
        event EventHandler ConditionChanged;

        bool LastChainMigrated { get; }

        bool IsPaused { get; }

        bool IsNightlyJob { get; }

        Guid AgentId { get; }

        Guid TargetRepositoryId { get; }

        Guid OriginRepositoryId { get; }

        new AgentMigrationJobRequest Request { get; }


        void TryContinueAsNightlyScheduled();

        void TryContinueByUser();
    }
}
