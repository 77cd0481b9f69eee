/*
 * A storage group of the older mail store layout: its log and system paths, each with its volume,
 * and the mail stores that share them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Rollback
{
    [DataContract(Name = "exchange2007StorageGroup", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Exchange2007StorageGroup
    {
        public Exchange2007StorageGroup()
        {
            // Starts the list empty so code can add stores at once; deserialization skips
            // constructors, so MailStores can still arrive null.
            MailStores = new Exchange2007MailStoresCollection();
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "logFilePath")]
        public string LogFilePath { get; set; }

        [DataMember(Name = "logVolume")]
        public VolumeName LogVolume { get; set; }

        [DataMember(Name = "systemPath")]
        public string SystemPath { get; set; }

        [DataMember(Name = "systemVolume")]
        public VolumeName SystemVolume { get; set; }

        [DataMember(Name = "mailStores")]
        public Exchange2007MailStoresCollection MailStores { get; set; }
    }
}
