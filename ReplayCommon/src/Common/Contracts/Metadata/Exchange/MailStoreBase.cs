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
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "objectGuid")]
        public Guid ObjectGuid { get; set; }

        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName { get; set; }

        [DataMember(Name = "mailStoreType")]
        public MailStoreType MailStoreType { get; set; }

        [DataMember(Name = "exchangeDatabasePath")]
        public string ExchangeDatabasePath { get; set; }

        [DataMember(Name = "exchangeDatabaseVolume")]
        public VolumeName ExchangeDatabaseVolume { get; set; }

        [DataMember(Name = "logFilePath")]
        public string LogFilePath { get; set; }

        [DataMember(Name = "logVolume")]
        public VolumeName LogVolume { get; set; }

        [DataMember(Name = "systemPath")]
        public string SystemPath { get; set; }

        [DataMember(Name = "systemVolume")]
        public VolumeName SystemVolume { get; set; }
    }
}
