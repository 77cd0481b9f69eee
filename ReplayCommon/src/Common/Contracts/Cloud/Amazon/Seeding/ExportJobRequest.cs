/*
 * Seeding request for an export job, carrying its options object; no constructor creates that
 * object, so it may be null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    [Serializable]
    [DataContract(Name = "exportJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ExportJobRequest : SeedJobRequest
    {
        [DataMember(Name = "options")]
        public ExportJobOptions Options { get; set; }
    }
}
