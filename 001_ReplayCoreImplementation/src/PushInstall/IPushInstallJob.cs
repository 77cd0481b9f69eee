/*
 * Marks a parent background job type; it declares no members beyond IParentBackgroundJob.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;

namespace Replay.Core.Implementation.PushInstall
{
    public interface IPushInstallJob : IParentBackgroundJob
    {
    }
}
