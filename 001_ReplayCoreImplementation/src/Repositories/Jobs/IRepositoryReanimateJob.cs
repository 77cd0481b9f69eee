/*
 * Declares a repository reanimate job that derives from IBackgroundJob directly rather than from
 * the child-job contract. Its only own member is the repository's Guid.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Replay.Common.O3E.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IRepositoryReanimateJob : IBackgroundJob
    {
        Guid RepositoryId { get; }
    }
}
