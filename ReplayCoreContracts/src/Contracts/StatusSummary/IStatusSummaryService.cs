using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.StatusSummary
{
    public interface IStatusSummaryService
    {
        DashboardInfo SelectDashboardInfo();
        RepositoriesDashboardInfoCollection GetDvmRepositoriesDashboardInfo();
        O3EDRRepositoryDashboardInfoCollection GetO3EDRRepositoriesDashboardInfo();
        O3EPhantomRepositoryDashboardInfoCollection GetO3EPhantomRepositoriesDashboardInfo();
        CoreSystemInfo SelectCoreSystemInfo();
        CoreEventsInfo SelectCoreEventsInfo(DateTime fromDate, uint recordCount);
        CoreEventsInfo GetLatestEvents();
        CoreHomeInfo SelectCoreHomeInfo();
        FailedServicesInfo SelectFailedServicesInfo();
        void RetryStartFailedServices();
        AgentDashboardInfo SelectAgentDashboardInfo(Guid agentId);
    }
}
