/*
 * Holds the serialized identity and database location of one Exchange 2007 mail store; the Order
 * values fix the element sequence, so renumbering them changes the wire layout.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A mail store of an Exchange 2007 storage group; logs and system files belong to the group.
    /// </summary>
    [KnownType(typeof(LegacyMailStore))]
    [DataContract(Name = "legacyMailStoreBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LegacyMailStoreBase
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
        /// Private or Public; Private (0) is what an unset value serializes as.
        /// </summary>
        [DataMember(Name = "mailStoreType", Order = 4)]
        public MailStoreType MailStoreType { get; set; }

        [DataMember(Name = "exchangeDatabasePath", Order = 5)]
        public string ExchangeDatabasePath { get; set; }

        /// <summary>
        /// Volume that ExchangeDatabasePath lies on, serialized as a separate member after the
        /// path.
        /// </summary>
        [DataMember(Name = "exchangeDatabaseVolume", Order = 6)]
        public VolumeName ExchangeDatabaseVolume { get; set; }
    }
}
