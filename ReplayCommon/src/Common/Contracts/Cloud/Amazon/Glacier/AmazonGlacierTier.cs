/*
 * Glacier retrieval tiers a job can use; Standard is first, so it is the value a job info reports
 * when nothing sets the tier.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.Amazon.Glacier
{
    [DataContract(Name = "amazonGlacierTier", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AmazonGlacierTier
    {
        [EnumMember]
        Standard,
        [EnumMember]
        Expedited,
        [EnumMember]
        Bulk
    }
}
