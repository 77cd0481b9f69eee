/*
 * Defines storage for finished reports. Add stores a document together with its info, and the
 * document and its info are then fetched separately by report Guid. The infos of all stored
 * reports can also be listed.
 */
namespace Replay.Core.Implementation.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Core.Contracts.Reporting;
    using Replay.Reporting.Contracts;

    public interface IDoneReportsStorage
    {
        void Add(ReportDocument reportDocument, ReportDocumentInfo documentInfo);

        ReportDocument GetReportDocument(Guid reportId);

        ReportDocumentInfo GetReportDocumentInfo(Guid reportId);

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Each time returns another object")]
        IEnumerable<ReportDocumentInfo> GetAllReportDocumentsInfo();
    }
}
