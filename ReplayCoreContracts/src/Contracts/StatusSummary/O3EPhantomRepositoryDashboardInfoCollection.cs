using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;

namespace Replay.Core.Contracts.StatusSummary
{
    [CollectionDataContract(Name = "o3EPhantomRepositoryDashboardInfoCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3EPhantomRepositoryDashboardInfoCollection : List<O3EPhantomRepositoryDashboardInfo>
    {
        public O3EPhantomRepositoryDashboardInfoCollection() { }

        public O3EPhantomRepositoryDashboardInfoCollection(IEnumerable<O3EPhantomRepositoryDashboardInfo> items) : base(items) { }
    }
}
