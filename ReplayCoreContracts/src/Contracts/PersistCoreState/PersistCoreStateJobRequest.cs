using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// A request to save the given kinds of Core state and drop saved states older than the
    /// retention interval.
    /// </summary>
    [DataContract(Name = "persistCoreStateJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PersistCoreStateJobRequest : BackgroundJobRequest
    {
        [DataMember(Name = "persistCoreStateDataKind")]
        public PersistCoreStateDataKinds PersistCoreStateDataKind { get; set; }

        [DataMember(Name = "retentionInterval")]
        public TimeSpan RetentionInterval { get; set; }
    }
}
