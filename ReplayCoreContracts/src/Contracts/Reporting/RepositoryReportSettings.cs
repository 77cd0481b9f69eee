/*
 * Settings of a report over repositories chosen by id. The kind is fixed to Repository, and the id
 * list is created on first read, so it never reads as null.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Reporting
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class RepositoryReportSettings : ReportSettings
    {
        private Collection<Guid> _repositoryIds;

        [DataMember]
        public Collection<Guid> RepositoryIds
        {
            get { return _repositoryIds ?? (_repositoryIds = new Collection<Guid>()); }
            set { _repositoryIds = value; }
        }

        public override ReportKind ReportKind
        {
            get { return ReportKind.Repository; }
        }

        public override string ToString()
        {
            // Example: two ids give "Repository report: 2 repositories".
            return string.Format("{0} report: {1} repositories", ReportKind, RepositoryIds.Count);
        }
    }
}
