/*
 * Empty base of the seeding requests, whose known types let an import or export request travel
 * wherever SeedJobRequest is declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    [Serializable]
    [KnownType(typeof(ImportJobRequest))]
    [KnownType(typeof(ExportJobRequest))]
    [DataContract(Name = "seedJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SeedJobRequest
    {
    }
}
