/*
 * Request for a child background job that brings one archive segment back from Glacier. It names
 * the segment entry and the Amazon location that holds it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Backup.Locations.Glacier
{
    [DataContract(Name = "glacierRetrievalJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class GlacierRetrievalJobRequest : ChildBackgroundJobRequest
    {
        [DataMember(Name = "itemToRetrieve")]
        public GlacierSegmentImportParameter ItemToRetrieve { get; set; }

        [DataMember(Name = "location")]
        public Replay.Core.Contracts.Backup.Locations.AmazonCloudBackupLocation Location { get; set; }
    }
}
