/*
 * Gives a list of seed drive volume image ids its own collection contract name for serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [CollectionDataContract(Name = "seedDriveVolumeImageIdCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedDriveVolumeImageIdCollection : List<SeedDriveVolumeImageId>
    {
        public SeedDriveVolumeImageIdCollection()
        {
        }

        /// <summary>
        /// Copies the given items into the new list; a null sequence throws.
        /// </summary>
        public SeedDriveVolumeImageIdCollection(IEnumerable<SeedDriveVolumeImageId> items)
            : base(items)
        {
        }

    }
}
