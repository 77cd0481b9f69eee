/*
 * Declares a job contract that adds nothing to IChildBackgroundJob, giving one kind of child job a
 * type of its own to be resolved or checked by.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.RepositoryCommon;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.O3E.Phantom.O3EServiceDeployment;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom
{
    /// <summary>
    /// Has no members; everything it offers comes from IChildBackgroundJob.
    /// </summary>
    public interface IO3EPhantomRegisterRepositoryJob : IChildBackgroundJob
    {
    }
}
