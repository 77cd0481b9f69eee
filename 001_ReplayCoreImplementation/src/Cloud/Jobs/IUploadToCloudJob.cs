/*
 * Adds no members to IBackgroundJob; only the interface type distinguishes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Cloud.Jobs
{
    public interface IUploadToCloudJob : IBackgroundJob
    {
    }
}
