using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Backup
{
    public interface IDiskLayoutHelperFactory
    {
        IDiskLayoutHelper Create(BackupLocation location);

        /// <summary>
        /// Like Create, but tries again for a while when the location cannot be reached, for
        /// example while a network share comes back.
        /// </summary>
        IDiskLayoutHelper CreateRetried(BackupLocation location, CancellationToken cancellationToken);
    }
}
