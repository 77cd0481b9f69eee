/*
 * A data contract that records where a repository's file system cache lives, when it was last
 * refreshed, how often it should be refreshed, and which cache levels are on now and were on
 * before.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Where and how long a repository keeps its cached file system data.
    /// </summary>
    [DataContract]
    public class FileSystemCacheConfiguration
    {
        public FileSystemCacheConfiguration()
        {
            // DataContractSerializer skips constructors, so this weekly default applies only to
            // instances created in code.
            RefreshCachePeriod = TimeSpan.FromDays(7);
        }

        [DataMember]
        public string FileSystemCacheDataPath { get; set; }

        [DataMember]
        public DateTime LastTimeRefresh { get; set; }

        [DataMember]
        public TimeSpan RefreshCachePeriod { get; set; }

        [DataMember]
        public FileSystemCacheLevels CacheLevel { get; set; }

        [DataMember]
        public FileSystemCacheLevels PreviousCacheLevel { get; set; }
    }
}
