/*
 * Builds every report the same way. Each public method makes its own TableDocument, whose printing
 * parameters fix CSV or HTML output for its whole life. The method then appends description lines
 * and, per item, lines and tables through the shared AddCore and AddRepositories helpers. Nothing
 * is output until Render wraps the buffered body in a header and encodes it as UTF-8. Calls share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Replay.Reporting.Contracts;
using Replay.Reporting.Contracts.Parameters;
using Replay.Reporting.Contracts.SummaryReport;

namespace Replay.Reporting.Implementation
{
    /// <summary>
    /// Renders reports as tables: CSV when CSV is asked for, otherwise an HTML document (the
    /// document's Format tells which one was made).
    /// </summary>
    public class ReportDocumentBuilder : IReportDocumentBuilder
    {
        public ReportDocument CreateSummaryReport(ReportData<SummaryReportItem> reportData, SummaryReportDataDescription dataDescription, PrintingParameters parameters)
        {
            var document = new TableDocument("Summary report", parameters);
            Describe(document, dataDescription);
            // reportData and its Items must not be null. Items are written in their enumeration
            // order, each with its core lines and tables.
            foreach (var item in reportData.Items)
            {
                AddCore(document, item);
            }
            return document.Render();
        }

        public ReportDocument CreateNostalgiaReport(ReportData<NostalgiaReportItem> reportData, SummaryReportDataDescription dataDescription, PrintingParameters parameters)
        {
            var document = new TableDocument("Summary report of cores", parameters);
            Describe(document, dataDescription);
            foreach (var item in reportData.Items)
            {
                AddCore(document, item);
                // Follows each core's own tables with its backup monitoring counts, keyed by the
                // machine Guid. BackupMonitoringJobs must not be null; the full
                // NostalgiaReportItem constructor always supplies a dictionary.
                document.Table("Backup monitoring jobs", new[] { "Machine", "Succeeded", "Failed", "Canceled" },
                    item.BackupMonitoringJobs.Select(x => new object[] { x.Key, x.Value.SucceededJobsCount, x.Value.FailedJobsCount, x.Value.CanceledJobsCount }));
            }
            return document.Render();
        }

        public ReportDocument CreateJobSummaryReport(ReportData<JobSummaryReportItem> reportData, JobSummaryReportDataDescription dataDescription, PrintingParameters parameters)
        {
            var document = new TableDocument("Job summary report", parameters);
            // Without a description, the report goes straight from the title to the cores.
            if (dataDescription != null)
            {
                document.Line("Period", Period(dataDescription.StartTime, dataDescription.EndTime));
                document.Line("Machines", Join(dataDescription.AgentNames));
                document.Line("Job types", Join(dataDescription.JobTypes));
            }
            foreach (var item in reportData.Items)
            {
                document.Line("Core", item.CoreDisplayName);
                // A null agent list adds no tables, and a null JobsSummary gives a table with
                // headers only. A null agent name is captioned "(core)".
                foreach (var agent in item.JobSummaryInAgentContext ?? new AgentJobsSummaryCollection())
                {
                    document.Table(agent.AgentDisplayName ?? "(core)", new[] { "Job type", "Succeeded", "Failed", "Canceled", "Total" },
                        (agent.JobsSummary ?? new JobsStatisticCollection()).Select(x => new object[] { x.JobType, x.SucceededJobsCount, x.FailedJobsCount, x.CanceledJobsCount, x.TotalJobsCount }));
                }
            }
            return document.Render();
        }

        public ReportDocument CreateRepositoryReport(RepositoryReport reportData, RepositoryReportDataDescription dataDescription, PrintingParameters parameters)
        {
            var document = new TableDocument("Repository report", parameters);
            if (dataDescription != null)
            {
                document.Line("Repositories", Join(dataDescription.RepositoryNames));
            }
            // reportData may be null; the document then holds only the title and the optional
            // line.
            AddRepositories(document, reportData);
            return document.Render();
        }

        /// <summary>
        /// Writes the same three lines for both summary report kinds; a null description adds
        /// nothing.
        /// </summary>
        private static void Describe(TableDocument document, SummaryReportDataDescription description)
        {
            if (description == null)
            {
                return;
            }
            document.Line("Period", Period(description.StartTime, description.EndTime));
            document.Line("Machines", Join(description.AgentNames));
            document.Line("Labels", Join(description.Labels));
        }

        private static void AddCore(TableDocument document, SummaryReportItem item)
        {
            // Puts both names into one line, e.g. "Main (srv1)"; a null name leaves its slot
            // empty, because string.Format prints null as empty text.
            document.Line("Core", string.Format(CultureInfo.InvariantCulture, "{0} ({1})", item.CoreDisplayName, item.CoreHostName));
            document.Line("Core version", item.CoreVersion == null ? string.Empty : item.CoreVersion.ToString());
            // One row per machine. A machine with no JobsStatistic shows 0 in all three job
            // columns. Cells stay objects until the document's Text method turns them into
            // strings.
            document.Table("Machines", new[] { "Machine", "Version", "Protected volumes", "Protected data", "Protected in period", "Succeeded jobs", "Failed jobs", "Canceled jobs" },
                (item.AgentReports ?? new AgentReportCollection()).Select(a => new object[]
                {
                    a.DisplayName, a.AgentVersion, a.ProtectedVolumes, a.TotalProtectedSpace, a.TotalProtectedSpaceInDatePeriod,
                    a.JobsStatistic == null ? 0 : a.JobsStatistic.SucceededJobsCount,
                    a.JobsStatistic == null ? 0 : a.JobsStatistic.FailedJobsCount,
                    a.JobsStatistic == null ? 0 : a.JobsStatistic.CanceledJobsCount
                }));
            AddRepositories(document, item.RepositoryReport);
        }

        private static void AddRepositories(TableDocument document, RepositoryReport report)
        {
            if (report == null)
            {
                return;
            }
            // Only report needs the null check, because RepositoryReport's lazy getters never
            // return null lists.
            document.Table("Repositories", new[] { "Name", "Capacity", "Available", "Compression ratio" },
                report.DvmRepositoryReports.Select(r => new object[] { r.Name, r.TotalCapacity, r.TotalAvailable, r.CompressionRatio }));
            // Regular and phantom repository servers are merged into one table, regular ones
            // first.
            document.Table("Repository servers", new[] { "Name", "Server", "Size", "Free space", "Compression ratio" },
                report.O3ERepositoryReports.Concat(report.O3EPhantomRepositoryReports).Select(r => new object[] { r.Name, r.Server, r.Size, r.FreeSpace, r.CompressionRatio }));
        }

        private static string Period(DateTime start, DateTime end)
        {
            // Prints both ends as year-month-day joined by " - ", dropping the time of day and the
            // DateTimeKind.
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd} - {1:yyyy-MM-dd}", start, end);
        }

        private static string Join(IEnumerable<string> values)
        {
            // A null list yields empty text; null items inside the list are joined as empty
            // entries.
            return values == null ? string.Empty : string.Join(", ", values);
        }

        /// <summary>
        /// Accumulates the body in a StringBuilder in call order. Line and Table can be mixed
        /// freely. Render does not clear the buffer, so each call returns a new document with the
        /// full content.
        /// </summary>
        private sealed class TableDocument
        {
            private readonly string _title;
            private readonly bool _csv;
            private readonly string _font;
            private readonly StringBuilder _body = new StringBuilder();

            public TableDocument(string title, PrintingParameters parameters)
            {
                _title = title;
                // Only an explicit CSV format gives CSV; null parameters or any other format give
                // HTML.
                _csv = parameters != null && parameters.ReportFormat == ReportFormat.Csv;
                // A missing or empty font falls back to sans-serif. Render HTML-encodes the value
                // into the body's style attribute.
                _font = parameters != null && !string.IsNullOrEmpty(parameters.Font) ? parameters.Font : "sans-serif";
            }

            public void Line(string name, string value)
            {
                if (_csv)
                {
                    // Two fields, name and value, each quoted only where Csv finds it necessary.
                    _body.AppendLine(Csv(name) + "," + Csv(value));
                }
                else
                {
                    _body.AppendFormat(CultureInfo.InvariantCulture, "<p><b>{0}:</b> {1}</p>", Html(name), Html(value)).AppendLine();
                }
            }

            public void Table(string caption, IEnumerable<string> headers, IEnumerable<object[]> rows)
            {
                if (_csv)
                {
                    _body.AppendLine(Csv(caption));
                    // headers and rows are enumerated once here, so the callers' deferred Select
                    // queries run at this point.
                    _body.AppendLine(string.Join(",", headers.Select(Csv)));
                    foreach (var row in rows)
                    {
                        // Every cell passes through Text and then Csv, so numbers use invariant
                        // formatting: 1.5 stays "1.5" even under a culture that writes a decimal
                        // comma.
                        _body.AppendLine(string.Join(",", row.Select(c => Csv(Text(c)))));
                    }
                    // A blank line separates consecutive tables in CSV.
                    _body.AppendLine();
                    return;
                }
                _body.AppendFormat(CultureInfo.InvariantCulture, "<h2>{0}</h2>", Html(caption)).AppendLine();
                // The header row is written even when rows is empty, which gives a table with no
                // data rows.
                _body.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"3\"><tr>");
                foreach (var header in headers)
                {
                    _body.Append("<th>").Append(Html(header)).Append("</th>");
                }
                _body.AppendLine("</tr>");
                foreach (var row in rows)
                {
                    _body.Append("<tr>");
                    foreach (var cell in row)
                    {
                        _body.Append("<td>").Append(Html(Text(cell))).Append("</td>");
                    }
                    _body.AppendLine("</tr>");
                }
                _body.AppendLine("</table>");
            }

            public ReportDocument Render()
            {
                string text;
                if (_csv)
                {
                    // In CSV, the title is the first line, followed directly by the buffered body.
                    text = Csv(_title) + Environment.NewLine + _body;
                }
                else
                {
                    // The title appears in both <title> and <h1>. The body is inserted as is,
                    // because Line and Table already encoded each piece.
                    text = string.Format(CultureInfo.InvariantCulture,
                        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{0}</title></head><body style=\"font-family:{1}\"><h1>{0}</h1>{2}</body></html>",
                        Html(_title), Html(_font), _body);
                }
                return new ReportDocument
                       {
                           Content = Encoding.UTF8.GetBytes(text),
                           Format = _csv ? ReportDocumentFormat.Csv : ReportDocumentFormat.Html
                       };
            }

            private static string Text(object value)
            {
                if (value == null)
                {
                    return string.Empty;
                }
                // Numbers, Guids and DateTimes use their default format in the invariant culture;
                // strings and other non-IFormattable values use ToString.
                var formattable = value as IFormattable;
                return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            }

            private static string Html(string value)
            {
                // Null becomes empty text before encoding, so a missing value never throws here.
                return WebUtility.HtmlEncode(value ?? string.Empty);
            }

            private static string Csv(string value)
            {
                value = value ?? string.Empty;
                // Wraps the field in quotes only when it contains a comma, quote or line break,
                // doubling any inner quotes: a"b,c becomes "a""b,c".
                return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
            }
        }
    }
}
