/*
 * The summary of one RAID controller, at the top of the storage metadata tree of controller,
 * enclosures and drive slots, where each level carries its own display status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical.StorageMetadata
{
    [DataContract(Name = "raidControllerSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RaidControllerSummary
    {
        [DataMember(Name = "componentDisplayStatus")]
        public StorageComponentDisplayStatus ComponentDisplayStatus { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "isInternal")]
        public bool IsInternal { get; set; }

        /// <summary>
        /// No constructor sets this, so it is null until assigned.
        /// </summary>
        [DataMember(Name = "enclosuresSummary")]
        public EnclosureSummaryCollection EnclosuresSummary { get; set; }
    }
}
