/*
 * The summary of one enclosure, serialized as a data contract, with its id, its name and the
 * summaries of its drive slots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [DataContract(Name = "enclosureSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EnclosureSummary
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// No constructor sets this, so it is null until assigned.
        /// </summary>
        [DataMember(Name = "driveSlotsSummary")]
        public DriveSlotSummaryCollection DriveSlotsSummary { get; set; }
    }
}
