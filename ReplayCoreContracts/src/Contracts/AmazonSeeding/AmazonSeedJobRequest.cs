/*
 * Pairs an account id with a seeding job request. It is marked both [Serializable] and as a data
 * contract, so both serializer families can carry it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;

namespace Replay.Core.Contracts.AmazonSeeding
{
    [Serializable]
    [DataContract(Name = "amazonSeedJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AmazonSeedJobRequest
    {
        [DataMember(Name = "accountId")]
        public Guid AccountId { get; set; }

        [DataMember(Name = "request")]
        public SeedJobRequest Request { get; set; }
    }
}
