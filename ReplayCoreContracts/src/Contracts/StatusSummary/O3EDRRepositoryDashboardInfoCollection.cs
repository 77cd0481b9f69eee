using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [CollectionDataContract(Name = "o3EDRRepositoryDashboardInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EDRRepositoryDashboardInfoCollection : List<O3EDRRepositoryDashboardInfo>
    {
        public O3EDRRepositoryDashboardInfoCollection() { }

        public O3EDRRepositoryDashboardInfoCollection(IEnumerable<O3EDRRepositoryDashboardInfo> items) : base(items) { }
    }
}
