/*
 * A marker interface with no members of its own; it types configuration restore as a child
 * background job, matching RestoreApplianceConfigurationJobRequest, whose base is
 * ChildBackgroundJobRequest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.Jobs
{
    public interface IRestoreApplianceConfigurationJob : IChildBackgroundJob
    {
    }
}
