/*
 * Holds the update settings and state that round-trip through data contract serialization; the
 * constructor sets defaults for new instances only, and the deserialization hook refills two
 * members when the serialized data leaves them null.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    /// <summary>
    /// The settings and the state of automatic update: the policy and the days between nightly
    /// checks, the last manifest fetched and when, the installed defect fixes and experimental
    /// patches an update would lose, the timeouts of the update job.
    /// </summary>
    [DataContract(Name = "autoUpdateConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AutoUpdateConfiguration
    {
        /// <summary>
        /// Runs only when the object is created in code; the data contract serializer skips
        /// constructors, so deserialized objects rely on the hook below instead.
        /// </summary>
        public AutoUpdateConfiguration()
        {
            Policy = UpdatePolicy.Notify;
            IntervalInDays = 1;
            Manifest = new UpdateManifest();
            NotFixedDefectIds = new DefectsCollection();
            NotFixedExperimentalPatches = new ExperimentalPatchesCollection();
            // New instances wait up to an hour for running jobs and up to ten minutes for the
            // service to stop.
            WaitJobsTimeout = TimeSpan.FromHours(1);
            StopServiceTimeout = TimeSpan.FromMinutes(10);
            DownloaderConfiguration = new DownloaderConfiguration();
        }

        [DataMember(Name = "policy")]
        public UpdatePolicy Policy { get; set; }

        [DataMember(Name = "intervalInDays")]
        public int IntervalInDays { get; set; }

        /// <summary>
        /// Not set by the constructor, so a new instance reads DateTime.MinValue until a check has
        /// been recorded.
        /// </summary>
        [DataMember(Name = "lastCheck")]
        public DateTime LastCheck { get; set; }

        [DataMember(Name = "manifest")]
        public UpdateManifest Manifest { get; set; }

        /// <summary>
        /// Null by default; nothing here clears it, so any value stays until it is overwritten.
        /// </summary>
        [DataMember(Name = "updateCheckErrorMessage")]
        public string UpdateCheckErrorMessage { get; set; }

        [DataMember(Name = "notFixedDefectIds")]
        public DefectsCollection NotFixedDefectIds { get; set; }

        [DataMember(Name = "notFixedExperimentalPatches")]
        public ExperimentalPatchesCollection NotFixedExperimentalPatches { get; set; }

        [DataMember(Name = "runningAfterUpgrade")]
        public bool RunningAfterUpgrade { get; set; }

        [DataMember(Name = "waitJobsTimeout")]
        public TimeSpan WaitJobsTimeout { get; set; }

        [DataMember(Name = "stopServiceTimeout")]
        public TimeSpan StopServiceTimeout { get; set; }

        [DataMember(Name = "downloaderConfiguration")]
        public DownloaderConfiguration DownloaderConfiguration { get; set; }

        /// <summary>
        /// Only these two members are repaired; Manifest and NotFixedDefectIds stay null when they
        /// are missing from the data, so code that reads them after deserialization must allow for
        /// null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (NotFixedExperimentalPatches == null)
            {
                NotFixedExperimentalPatches = new ExperimentalPatchesCollection();
            }

            if (DownloaderConfiguration == null)
            {
                DownloaderConfiguration = new DownloaderConfiguration();
            }
        }
    }
}
