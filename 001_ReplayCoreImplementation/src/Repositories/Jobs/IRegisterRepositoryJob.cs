/*
 * Declares a child job for registering a repository. It adds no members to IChildBackgroundJob and
 * serves only to identify or resolve this job type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.DR;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs
{
    public interface IRegisterRepositoryJob : IChildBackgroundJob
    {
    }
}
