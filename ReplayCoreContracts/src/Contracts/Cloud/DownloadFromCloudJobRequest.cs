/*
 * A background job request to copy a cloud location down to a local path, with an option for how
 * the files are loaded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Cloud
{
    [Serializable]
    [DataContract(Name = "downloadFromCloudJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DownloadFromCloudJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "location")]
        public CloudLocation Location { get; set; }

        /// <summary>
        /// Local destination of the download, while Location gives the cloud source.
        /// </summary>
        [DataMember(Name = "targetPath")]
        public string TargetPath { get; set; }

        [DataMember(Name = "fileLoadOption")]
        public FileLoadOption FileLoadOption { get; set; }
    }
}
