/*
 * Declares a parent background job whose only own member is the Guid of the repository it
 * concerns. Everything else comes from IParentBackgroundJob, so the children are managed through
 * that base contract.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface ICheckRepositoryIntegrityJob : IParentBackgroundJob
    {
        /// <summary>
        /// Read-only to callers; there is no setter through this interface.
        /// </summary>
        Guid RepositoryId { get; }
    }
}
