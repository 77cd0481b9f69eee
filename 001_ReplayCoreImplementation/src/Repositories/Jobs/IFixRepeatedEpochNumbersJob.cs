/*
 * Declares a child job for fixing repeated epoch numbers. It adds no members to
 * IChildBackgroundJob and exists so that this job type can be told apart and resolved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IFixRepeatedEpochNumbersJob : IChildBackgroundJob
    {
    }
}
