using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup.Locations
{
    [DataContract(Name = "amazonCloudBackupLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AmazonCloudBackupLocation : CloudBackupLocation
    {
        [DataMember(Name = "useGlacierForDataFiles")]
        public bool UseGlacierForDataFiles { get; set; }

        /// <summary>
        /// The segments of the archive that an import must first get back from Glacier.
        /// </summary>
        [DataMember(Name = "glacierSegmentImportParameters")]
        public List<Glacier.GlacierSegmentImportParameter> GlacierSegmentImportParameters { get; set; } = new List<Glacier.GlacierSegmentImportParameter>();
    }
}
