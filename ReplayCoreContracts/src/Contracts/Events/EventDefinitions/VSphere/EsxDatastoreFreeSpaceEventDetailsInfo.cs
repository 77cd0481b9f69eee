using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.VSphere
{
    /// <summary>
    /// A datastore of an ESXi server or vCenter and how full it is.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class EsxDatastoreFreeSpaceEventDetailsInfo : EventDetailsInfo
    {
        public EsxDatastoreFreeSpaceEventDetailsInfo()
        {
        }

        public EsxDatastoreFreeSpaceEventDetailsInfo(string datastoreId, string datastoreName, double usedSpacePercentage)
        {
            DatastoreId = datastoreId;
            DatastoreName = datastoreName;
            UsedSpacePercentage = usedSpacePercentage;
        }

        [DataMember]
        public string DatastoreId { get; set; }

        [DataMember]
        public string DatastoreName { get; set; }

        /// <summary>
        /// The used part of the datastore's capacity, in percent (e.g. 95.5).
        /// </summary>
        [DataMember]
        public double UsedSpacePercentage { get; set; }
    }
}
