using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Backup
{
    /// <summary>
    /// The layout of an archive in a container of a cloud account.
    /// </summary>
    public interface ICloudDiskLayoutHelper : IDiskLayoutHelper
    {
        ICloudProvider Provider { get; }

        string ContainerName { get; }
    }
}
