/*
 * One mail store inside an Exchange2007StorageGroup; unlike Exchange2010MailStore, it holds no log
 * or system path, because its storage group carries them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "exchange2007MailStore", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Exchange2007MailStore
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "exchangeDatabasePath")]
        public string ExchangeDatabasePath { get; set; }

        [DataMember(Name = "exchangeDatabaseVolume")]
        public VolumeName ExchangeDatabaseVolume { get; set; }

        /// <summary>
        /// A MountDismountResult reports the same text in DistinguishedMailStoreName, which ties a
        /// result to its store.
        /// </summary>
        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName { get; set; }

        [DataMember(Name = "isPublicFolder")]
        public bool IsPublicFolder { get; set; }
    }
}
