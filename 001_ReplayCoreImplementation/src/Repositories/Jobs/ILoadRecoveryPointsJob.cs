/*
 * Declares a child job for loading recovery points. It adds no members to IChildBackgroundJob, so
 * everything callers use comes from that base contract and the type only marks this job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Groups;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Extensions;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface ILoadRecoveryPointsJob : IChildBackgroundJob
    {
    }
}
