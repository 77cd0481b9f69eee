/*
 * Child job request for a boot CD step that copies files from SourcePath to DestinationPath, with
 * a summary text. Nothing in this type checks either path.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "copyFilesJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CopyFilesJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "sourcePath")]
        public string SourcePath { get; set; }

        [DataMember(Name = "destinationPath")]
        public string DestinationPath { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
