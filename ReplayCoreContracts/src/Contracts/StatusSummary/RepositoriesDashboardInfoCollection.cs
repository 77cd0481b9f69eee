using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [CollectionDataContract(Name = "repositoriesDashboardInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RepositoriesDashboardInfoCollection : List<RepositoryDashboardInfo>
    {
        public RepositoriesDashboardInfoCollection() { }

        public RepositoriesDashboardInfoCollection(IEnumerable<RepositoryDashboardInfo> items) : base(items) { }
    }
}
