using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// How long saved Core states are kept; older ones are deleted when a new state is saved.
    /// </summary>
    [DataContract(Name = "persistCoreStateServiceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PersistCoreStateServiceConfiguration
    {
        public static readonly TimeSpan DefaultRetentionInterval = TimeSpan.FromDays(365);

        public PersistCoreStateServiceConfiguration()
        {
            RetentionInterval = DefaultRetentionInterval;
        }

        [DataMember(Name = "retentionInterval")]
        public TimeSpan RetentionInterval { get; set; }
    }
}
