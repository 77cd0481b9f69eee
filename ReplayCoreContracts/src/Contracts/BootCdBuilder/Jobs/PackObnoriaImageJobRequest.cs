/*
 * Child job request for the boot CD step that packs SourceDirectory into the Obnoria file
 * DestinationObnoria, under ImageName, with the tool at ImagexToolPath. It mirrors
 * ExpandObnoriaImageJobRequest, which unpacks such a file into a directory.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "packObnoriaImageJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PackObnoriaImageJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "destinationObnoria")]
        public string DestinationObnoria { get; set; }

        [DataMember(Name = "imageName")]
        public string ImageName { get; set; }

        [DataMember(Name = "imagexToolPath")]
        public string ImagexToolPath { get; set; }

        [DataMember(Name = "sourceDirectory")]
        public string SourceDirectory { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
