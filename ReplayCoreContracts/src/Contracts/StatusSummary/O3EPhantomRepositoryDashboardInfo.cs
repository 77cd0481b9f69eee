using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [DataContract(Name = "o3EPhantomRepositoryDashboardInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EPhantomRepositoryDashboardInfo
    {
    }
}
