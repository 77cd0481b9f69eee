using Replay.Common.Contracts.Metadata.Sql;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Finds the SQL Server instances installed on the Core's machine.
    /// </summary>
    public interface ISqlInstancesInteractor
    {
        /// <summary>
        /// The instances of a version that the attachability check supports.
        /// </summary>
        IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo();
    }
}
