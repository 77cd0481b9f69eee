/*
 * Defines reporting queries for self, core and agent scopes. Each scope has a job query and a
 * failure query sharing one request type, and both return report items. A separate call fetches
 * the database core ids.
 */
namespace Replay.Core.Implementation.Reporting
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Common.Contracts.CollectionDataContracts;
    using Contracts.Reporting;
    using Replay.Reporting.Contracts;

    public interface IReportingService
    {
        IEnumerable<ReportItem> GetSelfJobReportData(SelfReportRequest request);
        IEnumerable<ReportItem> GetSelfFailureReportData(SelfReportRequest request);

        IEnumerable<ReportItem> GetCoreJobReportData(CoreReportRequest request);
        IEnumerable<ReportItem> GetCoreFailureReportData(CoreReportRequest request);

        IEnumerable<ReportItem> GetAgentJobReportData(AgentReportRequest request);
        IEnumerable<ReportItem> GetAgentFailureReportData(AgentReportRequest request);

        /// <summary>
        /// The result is a DatabaseCoresIdentityDictionary, unlike
        /// IReportsStorageService.GetCoreIds, which returns an IDictionary of Guid to string.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "This queries database, definitely shouldn't be a property")]
        DatabaseCoresIdentityDictionary GetDatabaseCoreIds();
    }
}
