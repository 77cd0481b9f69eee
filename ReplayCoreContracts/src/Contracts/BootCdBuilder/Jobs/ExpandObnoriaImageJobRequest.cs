/*
 * Child job request for the boot CD step that expands the Obnoria file at ObnoriaFilePath into
 * DestinationDirectory with the tool at ImagexToolPath. PackObnoriaImageJobRequest carries the
 * reverse step.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "expandObnoriaImageJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExpandObnoriaImageJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "destinationDirectory")]
        public string DestinationDirectory { get; set; }

        [DataMember(Name = "imagexToolPath")]
        public string ImagexToolPath { get; set; }

        [DataMember(Name = "obnoriaFilePath")]
        public string ObnoriaFilePath { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
