using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.PersistCoreState
{
    /// <summary>
    /// One scheduled run of the persist job: when it runs and what it saves. A new entry saves the
    /// repositories usage every day at midnight.
    /// </summary>
    [DataContract(Name = "scheduledPersistCoreStateConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ScheduledPersistCoreStateConfiguration : SchedulingConfiguration
    {
        public const string DefaultConfigurationName = "PersistCoreState";

        public ScheduledPersistCoreStateConfiguration()
        {
            Id = Guid.NewGuid();
            ConfigurationName = DefaultConfigurationName;
            ScheduleConfiguration = new DailyScheduleConfiguration { Time = DateTime.Today };
            PersistCoreStateDataKinds = PersistCoreStateDataKinds.RepositoriesUsage;
        }

        [DataMember(Name = "persistCoreStateDataKinds")]
        public PersistCoreStateDataKinds PersistCoreStateDataKinds { get; set; }
    }
}
