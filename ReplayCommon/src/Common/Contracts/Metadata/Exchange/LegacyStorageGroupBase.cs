/*
 * Describes an Exchange 2007 storage group by name and by the paths and volumes of its logs and
 * system files, which every mail store in the group shares.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange 2007 storage group: the log and system paths its mail stores share.
    /// </summary>
    [KnownType(typeof(LegacyStorageGroup))]
    [DataContract(Name = "legacyStorageGroupBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LegacyStorageGroupBase
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "logFilePath", Order = 2)]
        public string LogFilePath { get; set; }

        /// <summary>
        /// Volume that LogFilePath lies on; each path member here is paired with its volume member
        /// in the next Order slot.
        /// </summary>
        [DataMember(Name = "logVolume", Order = 3)]
        public VolumeName LogVolume { get; set; }

        [DataMember(Name = "systemPath", Order = 4)]
        public string SystemPath { get; set; }

        /// <summary>
        /// Volume for SystemPath, the last member by Order.
        /// </summary>
        [DataMember(Name = "systemVolume", Order = 5)]
        public VolumeName SystemVolume { get; set; }
    }
}
