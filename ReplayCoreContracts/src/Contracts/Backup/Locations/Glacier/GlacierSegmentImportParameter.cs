/*
 * Describes one archive segment that an import must bring back from Glacier. It gives the segment
 * number, the Glacier archive id, the retrieval job id and the retrieval tier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Backup.Locations.Glacier
{
    [DataContract(Name = "glacierSegmentImportParameter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GlacierSegmentImportParameter
    {
        [DataMember(Name = "segmentNumber")]
        public uint SegmentNumber { get; set; }

        [DataMember(Name = "archiveId")]
        public string ArchiveId { get; set; }

        [DataMember(Name = "retrievalJobId")]
        public string RetrievalJobId { get; set; }

        [DataMember(Name = "tier")]
        public Replay.Common.Contracts.Cloud.Amazon.Glacier.AmazonGlacierTier Tier { get; set; }
    }
}
