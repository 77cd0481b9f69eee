/*
 * A member-less marker that types this job as a parent background job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    public interface ICreateBmrUsbKeyJob : IParentBackgroundJob
    {
    }
}
