using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "uploadToCloudJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class UploadToCloudJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "sourcePath")]
        public string SourcePath { get; set; }

        [DataMember(Name = "location")]
        public CloudBackupLocation Location { get; set; }

        [DataMember(Name = "fileLoadOption")]
        public Replay.Common.Contracts.Cloud.FileLoadOption FileLoadOption { get; set; }
    }
}
