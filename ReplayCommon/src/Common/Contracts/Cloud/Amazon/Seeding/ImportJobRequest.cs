/*
 * Seeding request for an import job, naming the bucket that receives the data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    [Serializable]
    [DataContract(Name = "importJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ImportJobRequest : SeedJobRequest
    {
        [DataMember(Name = "bucket")]
        public string Bucket { get; set; }
    }
}
