using System;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.ServerManagement;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Licensing;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface ICreateRepositoryJob : IParentBackgroundJob, IRepositoryJob
    {
        Guid RepositoryId { get; }

        string RepositoryHost { get; }
    }
}
