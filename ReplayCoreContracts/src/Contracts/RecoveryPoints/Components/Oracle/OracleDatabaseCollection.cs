namespace Replay.Core.Contracts.RecoveryPoints.Components.Oracle
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Oracle databases.
    /// </summary>
    [CollectionDataContract]
    public class OracleDatabaseCollection : List<OracleDatabase>
    {
        public OracleDatabaseCollection()
        {
        }

        public OracleDatabaseCollection(IEnumerable<OracleDatabase> items)
            : base(items)
        {
        }
    }
}
