/*
 * Holds the disk quota state of a volume as a data contract; Volume.Quota refers to it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Quota
{
    [DataContract(Name = "quotaSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class QuotaSettings
    {
        /// <summary>
        /// Order 1 fixes where State is written in serialized output.
        /// </summary>
        [DataMember(Name = "state", Order = 1)]
        public QuotaState State { get; set; }
    }
}
