/*
 * Kinds of cloud storage known to the contracts; Unknown is first, so it has value zero and is
 * what a field of this type reads when nothing sets it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud
{
    [DataContract(Name = "cloudType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum CloudType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Azure,
        [EnumMember]
        AzureCloud,
        [EnumMember]
        AmazonCloud,
        [EnumMember]
        AmazonGlacier,
        [EnumMember]
        AmazonEC2,
        [EnumMember]
        Rackspace,
        [EnumMember]
        OpenStack,
        [EnumMember]
        SmbShare
    }
}
