using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// How many jobs of each type may run at once, and how long finished jobs stay in memory.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/backgroundjobs")]
    public class BackgroundJobServiceConfiguration
    {
        private BackgroundJobSettingsCollection _backgroundJobSettings;

        public BackgroundJobServiceConfiguration()
        {
            CompletedJobsLifetime = TimeSpan.FromHours(1);
            CompletedJobsCleanupInterval = TimeSpan.FromMinutes(5);
            DefaultMaxConcurrentJobs = 3;
        }

        [DataMember]
        public BackgroundJobSettingsCollection BackgroundJobSettings
        {
            get { return _backgroundJobSettings ?? (_backgroundJobSettings = new BackgroundJobSettingsCollection()); }
            set { _backgroundJobSettings = value; }
        }

        /// <summary>
        /// The limit of a job type that has no entry of its own.
        /// </summary>
        [DataMember]
        public uint DefaultMaxConcurrentJobs { get; set; }

        [DataMember]
        public TimeSpan CompletedJobsLifetime { get; set; }

        [DataMember]
        public TimeSpan CompletedJobsCleanupInterval { get; set; }
    }
}
