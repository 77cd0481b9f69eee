/*
 * Gives a list of seed drive summaries its own collection contract name; SeedDrivesConfiguration
 * uses it for both of its lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [CollectionDataContract(Name = "seedDrivesSummaryCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedDrivesSummaryCollection : List<SeedDriveSummary>
    {
        public SeedDrivesSummaryCollection()
        {
        }

        /// <summary>
        /// Copies the given items; a null sequence throws.
        /// </summary>
        public SeedDrivesSummaryCollection(IEnumerable<SeedDriveSummary> items)
            : base(items)
        {
        }

    }
}
