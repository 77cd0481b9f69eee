/*
 * Describes an Exchange 2010-or-later database: unlike a legacy mail store, it carries its own log
 * and system paths, each paired with the volume it lies on. The Order values fix the element
 * sequence, so changing them changes the serialized layout.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// An Exchange mail store (database) of Exchange 2010 and later, with its own log and system paths.
    /// </summary>
    [KnownType(typeof(MailStore))]
    [DataContract(Name = "mailStoreBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class MailStoreBase
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// A non-nullable Guid, so it is always written even when never set.
        /// </summary>
        [DataMember(Name = "objectGuid", Order = 2)]
        public Guid ObjectGuid { get; set; }

        [DataMember(Name = "distinguishedName", Order = 3)]
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Private (0) unless set, since the enum is non-nullable.
        /// </summary>
        [DataMember(Name = "mailStoreType", Order = 4)]
        public MailStoreType MailStoreType { get; set; }

        [DataMember(Name = "exchangeDatabasePath", Order = 5)]
        public string ExchangeDatabasePath { get; set; }

        [DataMember(Name = "exchangeDatabaseVolume", Order = 6)]
        public VolumeName ExchangeDatabaseVolume { get; set; }

        /// <summary>
        /// Per-database log location; in the Exchange 2007 model the storage group holds this
        /// instead.
        /// </summary>
        [DataMember(Name = "logFilePath", Order = 7)]
        public string LogFilePath { get; set; }

        [DataMember(Name = "logVolume", Order = 8)]
        public VolumeName LogVolume { get; set; }

        [DataMember(Name = "systemPath", Order = 9)]
        public string SystemPath { get; set; }

        /// <summary>
        /// Volume for SystemPath, the last member by Order.
        /// </summary>
        [DataMember(Name = "systemVolume", Order = 10)]
        public VolumeName SystemVolume { get; set; }
    }
}
