/*
 * Options of an export seeding job: only the name of the bucket to export to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    [Serializable]
    [DataContract(Name = "exportJobOptions", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportJobOptions
    {
        [DataMember(Name = "exportBucket")]
        public string ExportBucket { get; set; }
    }
}
