/*
 * Child job request for the boot CD step that makes the ISO at DestinationIso from SourceDirectory
 * with the tool at OscdimgToolPath. It carries separate boot sector data paths for standard and
 * UEFI boot.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "createIsoJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CreateIsoJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "bootSectorDataPath")]
        public string BootSectorDataPath { get; set; }

        [DataMember(Name = "uefiBootSectorDataPath")]
        public string UefiBootSectorDataPath { get; set; }

        [DataMember(Name = "destinationIso")]
        public string DestinationIso { get; set; }

        [DataMember(Name = "oscdimgToolPath")]
        public string OscdimgToolPath { get; set; }

        [DataMember(Name = "sourceDirectory")]
        public string SourceDirectory { get; set; }

        /// <summary>
        /// Summary, as on each child request in this folder, is free text with no format enforced.
        /// </summary>
        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
