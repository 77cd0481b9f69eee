/*
 * Job summary report settings: the agent and label choice of its base plus a list of job types,
 * with the kind fixed to JobSummary.
 */
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Reporting
{
    [DataContract(Namespace = "http://replay.com/reporting")]
    public class JobSummaryReportSettings : AgentsReportSettings
    {
        private Collection<BackgroundJobType> _jobTypes;

        [DataMember]
        public Collection<BackgroundJobType> JobTypes
        {
            // Never null; an empty list is made on first read.
            get { return _jobTypes ?? (_jobTypes = new Collection<BackgroundJobType>()); }
            set { _jobTypes = value; }
        }

        public override ReportKind ReportKind
        {
            get { return ReportKind.JobSummary; }
        }
    }
}
