using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "coreHomeInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CoreHomeInfo
    {
        [DataMember(Name = "coreSummaryMetadata")]
        public CoreSummaryMetadata CoreSummaryMetadata { get; set; }
    }
}
