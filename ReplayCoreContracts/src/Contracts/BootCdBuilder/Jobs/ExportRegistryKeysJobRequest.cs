/*
 * Child job request for the boot CD step that exports registry keys: the registry file to export,
 * a map registry path, a registry data file, the path of the registry tool, and a summary. All of
 * these are plain strings with no checks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.BootCdBuilder.Jobs
{
    [DataContract(Name = "exportRegistryKeysJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportRegistryKeysJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "mapRegistryPath")]
        public string MapRegistryPath { get; set; }

        [DataMember(Name = "registryFileToExport")]
        public string RegistryFileToExport { get; set; }

        [DataMember(Name = "registryDataFile")]
        public string RegistryDataFile { get; set; }

        [DataMember(Name = "regToolPath")]
        public string RegToolPath { get; set; }

        [DataMember(Name = "summary")]
        public string Summary { get; set; }
    }
}
