using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Replication.SeedDrive
{
    /// <summary>
    /// A seed drive and the names of the target Cores it was made for.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class SeedDriveEventDetailsInfo : EventDetailsInfo
    {
        public SeedDriveEventDetailsInfo()
        {
        }

        public SeedDriveEventDetailsInfo(Guid seedDriveId, string slaveCoreNames)
        {
            SeedDriveId = seedDriveId;
            SlaveCoreNames = slaveCoreNames;
        }

        [DataMember]
        public Guid SeedDriveId { get; set; }

        [DataMember]
        public string SlaveCoreNames { get; set; }
    }
}
