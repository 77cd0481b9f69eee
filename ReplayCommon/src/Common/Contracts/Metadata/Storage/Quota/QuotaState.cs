/*
 * The states a disk quota can be in, as a data-contract enum serialized by member name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Quota
{
    [DataContract(Name = "quotaState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum QuotaState
    {
        /// <summary>
        /// Disable is the zero value, so a QuotaSettings whose State was never set reads as
        /// Disable.
        /// </summary>
        [EnumMember]
        Disable,

        [EnumMember]
        Disabled,

        [EnumMember]
        Enabled
    }
}
