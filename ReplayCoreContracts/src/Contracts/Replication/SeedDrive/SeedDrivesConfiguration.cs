/*
 * Keeps two lists of seed drive summaries, outstanding and consumed, of the same collection type,
 * so a summary can move from one list to the other without conversion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [DataContract(Name = "seedDrivesConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedDrivesConfiguration
    {
        [DataMember(Name = "outstandingSeedDrives")]
        public SeedDrivesSummaryCollection OutstandingSeedDrives { get; set; }

        [DataMember(Name = "consumedSeedDrives")]
        public SeedDrivesSummaryCollection ConsumedSeedDrives { get; set; }
        
        public SeedDrivesConfiguration()
        {
            // Both start empty on a new instance.
            OutstandingSeedDrives = new SeedDrivesSummaryCollection();
            ConsumedSeedDrives = new SeedDrivesSummaryCollection();
        }
    }
}
