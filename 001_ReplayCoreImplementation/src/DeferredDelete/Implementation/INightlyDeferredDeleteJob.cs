/*
 * Types the nightly deferred delete parent job and adds one settable repositories provider to the
 * parent job contract.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Replay.Common.Contracts.Exceptions;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.DeferredDelete;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Contracts.Localization;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.DeferredDelete.Implementation
{
    public interface INightlyDeferredDeleteJob : IParentBackgroundJob
    {
        /// <summary>
        /// A setter is part of the contract so the provider can be assigned after the job is
        /// constructed.
        /// </summary>
        Replay.Core.Contracts.Repositories.IRepositoriesProvider RepositoriesProvider { get; set; }

    }
}
