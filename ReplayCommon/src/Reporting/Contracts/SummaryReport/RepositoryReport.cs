/*
 * Groups a core's repositories into three lists, each made empty on first read. Callers such as
 * the report builder can therefore enumerate any of them without a null check.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Reporting.Contracts.SummaryReport
{
    /// <summary>
    /// The repositories of the core, by kind.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class RepositoryReport
    {
        private DvmRepositoryReportCollection _dvmRepositoryReports;
        private O3ERepositoryReportCollection _o3eRepositoryReports;
        private O3ERepositoryReportCollection _o3ePhantomRepositoryReports;

        [DataMember]
        public DvmRepositoryReportCollection DvmRepositoryReports
        {
            // Lazy creation means a null assigned here, or a member missing from serialized data,
            // still reads back as an empty collection rather than null.
            get { return _dvmRepositoryReports ?? (_dvmRepositoryReports = new DvmRepositoryReportCollection()); }
            set { _dvmRepositoryReports = value; }
        }

        [DataMember]
        public O3ERepositoryReportCollection O3ERepositoryReports
        {
            get { return _o3eRepositoryReports ?? (_o3eRepositoryReports = new O3ERepositoryReportCollection()); }
            set { _o3eRepositoryReports = value; }
        }

        [DataMember]
        public O3ERepositoryReportCollection O3EPhantomRepositoryReports
        {
            // Phantom servers share the item type of O3ERepositoryReports; the builder appends
            // them after those in the same table.
            get { return _o3ePhantomRepositoryReports ?? (_o3ePhantomRepositoryReports = new O3ERepositoryReportCollection()); }
            set { _o3ePhantomRepositoryReports = value; }
        }
    }
}
