using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// A nightly job as a service registers it: what starts it, which machines it covers, how its
    /// settings are read and written, and when it may run.
    /// </summary>
    public class NightlyJobDescriptor
    {
        /// <param name="nightlyJobMethod">Starts the job for the machines given; returns the ids of the jobs started.</param>
        /// <param name="agentsSelector">The machines the job covers.</param>
        /// <param name="configurationGetter">Reads the settings of a job for a machine (Guid.Empty: for the Core).</param>
        /// <param name="configurationSetter">Writes them.</param>
        public NightlyJobDescriptor(
            Func<CancellationToken, Guid, ICollection<Guid>, IEnumerable<Guid>> nightlyJobMethod,
            Func<NightlyJobId?, IEnumerable<Guid>> agentsSelector,
            Func<NightlyJobId, Guid, NightlySettings> configurationGetter,
            Action<NightlyJobId, Guid, NightlySettings> configurationSetter,
            NightlyJobPriority runPriority,
            IEnumerable<NightlyJobId> ids = null,
            bool editable = true,
            bool canBeStartedAnyTime = false,
            bool canBeStartedAfterTime = false,
            IEnumerable<NightlyJobId> dependsOnJobs = null,
            bool longLastingJob = false,
            bool isJobsDependenceAlreadyResolved = false)
        {
            NightlyJobMethod = nightlyJobMethod;
            AgentsSelector = agentsSelector;
            ConfigurationGetter = configurationGetter;
            ConfigurationSetter = configurationSetter;
            RunPriority = runPriority;
            Ids = (ids ?? Enumerable.Empty<NightlyJobId>()).ToList();
            Editable = editable;
            CanBeStartedAnyTime = canBeStartedAnyTime;
            CanBeStartedAfterTime = canBeStartedAfterTime;
            DependsOnJobs = (dependsOnJobs ?? Enumerable.Empty<NightlyJobId>()).ToList();
            LongLastingJob = longLastingJob;
            IsJobsDependenceAlreadyResolved = isJobsDependenceAlreadyResolved;
        }

        public Func<CancellationToken, Guid, ICollection<Guid>, IEnumerable<Guid>> NightlyJobMethod { get; private set; }

        public Func<NightlyJobId?, IEnumerable<Guid>> AgentsSelector { get; private set; }

        public Func<NightlyJobId, Guid, NightlySettings> ConfigurationGetter { get; private set; }

        public Action<NightlyJobId, Guid, NightlySettings> ConfigurationSetter { get; private set; }

        public NightlyJobPriority RunPriority { get; private set; }

        public IList<NightlyJobId> Ids { get; private set; }

        /// <summary>
        /// Whether a person may change the job's settings, for the Core and for each machine.
        /// </summary>
        public bool Editable { get; private set; }

        /// <summary>
        /// Whether the job has settings per machine.
        /// </summary>
        public bool HasAgentsSettings
        {
            get { return Editable; }
        }

        /// <summary>
        /// Whether a machine's settings of the job hold more than whether it is enabled.
        /// </summary>
        public bool HasAdditionalAgentSettings { get; set; }

        public bool CanBeStartedAnyTime { get; private set; }

        public bool CanBeStartedAfterTime { get; private set; }

        public IList<NightlyJobId> DependsOnJobs { get; private set; }

        public bool LongLastingJob { get; private set; }

        public bool IsJobsDependenceAlreadyResolved { get; private set; }
    }
}
