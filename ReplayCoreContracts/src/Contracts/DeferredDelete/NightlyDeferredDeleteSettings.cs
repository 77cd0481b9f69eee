using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// The nightly deferred delete: whether it runs, and how long each repository's run may last.
    /// </summary>
    [DataContract(Name = "nightlyDeferredDeleteSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NightlyDeferredDeleteSettings : NightlySettings
    {
        [DataMember]
        public TimeSpan MaxJobDurationTime { get; set; }
    }
}
