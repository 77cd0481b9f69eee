/*
 * Declares a job contract that adds no members to IParentBackgroundJob, so it is one parent job
 * kind, known only by its type, over child jobs of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    public interface IO3EServerRestartJob : IParentBackgroundJob
    {
    }
}
