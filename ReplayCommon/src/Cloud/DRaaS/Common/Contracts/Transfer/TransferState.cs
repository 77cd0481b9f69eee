/*
 * The stages of a volume image's upload to the cloud; the data contract serializer sends each
 * member by its name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Cloud.DRaaS.Common.Contracts.Transfer
{
    [DataContract(Name = "transferState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum TransferState
    {
        [EnumMember]
        NotStarted,
        [EnumMember]
        InProgress,
        [EnumMember]
        Complete,
        [EnumMember]
        Failed
    }
}
