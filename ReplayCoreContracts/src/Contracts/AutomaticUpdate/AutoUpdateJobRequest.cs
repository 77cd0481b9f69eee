/*
 * Background job request for installing an update. It carries the package link and hash, two time
 * limits for waiting on jobs and stopping the service, the target version and where to download.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.AutomaticUpdate
{
    [DataContract(Name = "autoUpdateJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AutoUpdateJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "downloadLink")]
        public Uri DownloadLink { get; set; }

        [DataMember(Name = "sha256Hash")]
        public string Sha256Hash { get; set; }

        [DataMember(Name = "waitJobsTimeout")]
        public TimeSpan WaitJobsTimeout { get; set; }

        [DataMember(Name = "stopServiceTimeout")]
        public TimeSpan StopServiceTimeout { get; set; }

        /// <summary>
        /// Null when the message omits it; ProductVersion's cast still turns a null instance into
        /// 0.0.
        /// </summary>
        [DataMember(Name = "version")]
        public ProductVersion Version { get; set; }

        [DataMember(Name = "downloaderConfiguration")]
        public DownloaderConfiguration DownloaderConfiguration { get; set; }
    }
}
