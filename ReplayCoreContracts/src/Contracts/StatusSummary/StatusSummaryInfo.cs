using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "statusSummaryInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StatusSummaryInfo
    {
        [DataMember(Name = "agentsStatus")]
        public ServiceStatusInfo AgentsStatus { get; set; }

        [DataMember(Name = "jobsStatus")]
        public ServiceStatusInfo JobsStatus { get; set; }

        [DataMember(Name = "repositoriesStatus")]
        public ServiceStatusInfo RepositoriesStatus { get; set; }

        [DataMember(Name = "transfersStatus")]
        public ServiceStatusInfo TransfersStatus { get; set; }
    }
}
