using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;

namespace Replay.Core.Implementation.Sql
{
    /// <summary>
    /// Runs the attachability check of a group of volume images, on the Core or on the protected machine.
    /// </summary>
    public interface IAttachabilityExecutor : IDisposable
    {
        /// <summary>
        /// Starts the check of the databases of the group; versionsMap names, for each SQL Server
        /// version that checks, the versions of the instances it checks.
        /// </summary>
        void StartAttachabilityCheck(
            ICollection<VolumeImageAttachabilityInfo> groupForAttachCheck,
            IDictionary<SqlServerVersion, IEnumerable<SqlServerVersion>> versionsMap,
            CancellationToken cancellationToken);

        AttachabilityCheckStatus GetAttachabilityCheckStatus();
    }
}
