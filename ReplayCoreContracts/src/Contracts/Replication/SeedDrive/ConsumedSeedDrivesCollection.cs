/*
 * Names a list of strings for serialization under its own collection contract; unlike
 * SeedDrivesSummaryCollection it holds plain strings, not summaries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [CollectionDataContract(Name = "consumedSeedDrivesCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ConsumedSeedDrivesCollection : List<string>
    {
        public ConsumedSeedDrivesCollection()
        {
        }

        /// <summary>
        /// Copies the given items; a null sequence throws.
        /// </summary>
        public ConsumedSeedDrivesCollection(IEnumerable<string> items)
            : base(items)
        {
        }

    }
}
