/*
 * Serializable list of databases; each Instance starts with an empty one, and its system-database
 * checks go through it.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// SQL Server databases.
    /// </summary>
    [CollectionDataContract]
    public class DatabaseCollection : List<Database>
    {
        public DatabaseCollection()
        {
        }

        /// <summary>
        /// Copies the given databases; null items throws ArgumentNullException.
        /// </summary>
        public DatabaseCollection(IEnumerable<Database> items)
            : base(items)
        {
        }
    }
}
