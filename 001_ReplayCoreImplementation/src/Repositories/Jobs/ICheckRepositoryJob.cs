/*
 * Declares the child job that checks one repository by Guid; CheckRepositoryJob implements it and
 * returns the id from its request.
 */
using System;
using System.Threading;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.O3E;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface ICheckRepositoryJob : IChildBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
