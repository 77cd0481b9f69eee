/*
 * Declares a background job tied to one repository by Guid. Unlike the check and mount jobs, it
 * derives from IBackgroundJob directly rather than from the child-job contract, so it is not tied
 * to a parent job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IDeleteRepositoryJob : IBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
