using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Sql;
using Replay.Core.Implementation.DatabaseChecks;

namespace Replay.Core.Implementation.Sql
{
    public interface IAttachabilityExecutorFactory
    {
        /// <summary>
        /// An executor on the protected machine where the settings say so, else on the Core through
        /// the instances configured for attachability.
        /// </summary>
        IAttachabilityExecutor Create(
            ICheckJobHelper checkJobHelper,
            IRecoveryPoint recoveryPoint,
            IDictionary<SqlServerVersion, InstanceCredentials> instancesConfiguredForAttachability,
            AttachabilitySettings attachabilitySettings);
    }
}
