using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.MailboxRestore.Restore
{
    [DataContract(Name = "mrRestoreJobRequest", Namespace = "http://replay.com/backgroundjobs")]
    public class MrRestoreJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "objectsToRestore")]
        public ObjectToRestoreCollection ObjectsToRestore { get; set; }

        [DataMember(Name = "restoreDestination")]
        public RestoreDestination RestoreDestination { get; set; }

        [DataMember(Name = "primaryPstFile")]
        public string PrimaryPstFile { get; set; }

        [DataMember(Name = "overflowPstFile")]
        public string OverflowPstFile { get; set; }

        [DataMember(Name = "directory")]
        public string Directory { get; set; }

        [DataMember(Name = "credentials")]
        public BaseCredentials Credentials { get; set; }
    }
}
