/*
 * Holds each report document with its info in a thread-safe dictionary keyed by the info's id.
 * ReportBuilder first stores an entry with no document when it starts a report, and stores it
 * again when the work ends; readers look entries up by id or list every info.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Reporting;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting
{
    /// <summary>
    /// Keeps the reports made in the background, in memory, until the service stops.
    /// </summary>
    public class DoneReportsStorage : IDoneReportsStorage
    {
        private readonly ConcurrentDictionary<Guid, Tuple<ReportDocument, ReportDocumentInfo>> _reports =
            new ConcurrentDictionary<Guid, Tuple<ReportDocument, ReportDocumentInfo>>();

        public void Add(ReportDocument reportDocument, ReportDocumentInfo documentInfo)
        {
            // Indexer assignment adds or replaces, so a second Add with the same id overwrites the
            // earlier pair; a null document is allowed and is how a pending or failed report is
            // kept.
            _reports[documentInfo.Id] = Tuple.Create(reportDocument, documentInfo);
        }

        public ReportDocument GetReportDocument(Guid reportId)
        {
            Tuple<ReportDocument, ReportDocumentInfo> entry;
            // An unknown id gives null, and so does a known id whose document is still pending or
            // failed.
            return _reports.TryGetValue(reportId, out entry) ? entry.Item1 : null;
        }

        public ReportDocumentInfo GetReportDocumentInfo(Guid reportId)
        {
            Tuple<ReportDocument, ReportDocumentInfo> entry;
            return _reports.TryGetValue(reportId, out entry) ? entry.Item2 : null;
        }

        public IEnumerable<ReportDocumentInfo> GetAllReportDocumentsInfo()
        {
            // ToList takes a snapshot, so callers can enumerate it while other threads keep adding
            // reports.
            return _reports.Values.Select(x => x.Item2).ToList();
        }
    }
}
