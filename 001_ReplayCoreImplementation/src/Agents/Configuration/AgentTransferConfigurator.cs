/*
 * Validates and saves an agent's transfer configuration and announces changes. Validate first runs
 * the base checks and rejects a changed data port that is already taken. For reachable protected
 * agents that are not cloud director agents, it also checks excluded writers against those the
 * agent reports and checks numeric limits against the constants below. Argument errors from those
 * checks become InvalidConfigurationException. Write stores a config only if none is stored or it
 * differs from the stored one. After storing, it raises a transfer-configuration event, and it
 * fires TransferPriorityChanged when an earlier config had a different priority.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.Transfer;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Agents.Configuration
{
    public class AgentTransferConfigurator : AgentConfigurator<AgentTransferConfiguration>, IAgentTransferConfigurator
    {
        /// <summary>
        /// The handler's sender is the owning agent. The event fires only from Write, and only when
        /// a previous config existed.
        /// </summary>
        public event EventHandler<AgentEventArgs> TransferPriorityChanged;

        public const string ConfigName = "Transfer";
        public const string LoggedName = "transfer configuration";

        /// <summary>
        /// Timeouts are in TimeSpan ticks of 100 ns, so 50,000,000 ticks is 5 s and 36,000,000,000
        /// ticks is 3,600 s.
        /// </summary>
        public const long MinNetworkWriteTimeout = 50000000L; // 5 seconds
        public const long MaxNetworkWriteTimeout = 36000000000L; // 1 hour
        public const long MinNetworkReadTimeout = 50000000L; // 5 seconds
        public const long MaxNetworkReadTimeout = 36000000000L; // 1 hour
        public const long MinSnapshotTimeout = 50000000L; // 5 seconds
        public const long MaxSnapshotTimeout = 36000000000L; // 1 hour
        public const long MinCleanSnapshotTimeout = 50000000L; // 5 seconds
        public const long MaxCleanSnapshotTimeout = 36000000000L; // 1 hour

        public const uint MaxMaxTransferQueueDepth = 99;
        public const uint MinMaxTransferQueueDepth = 1;

        public const uint MaxMaxConcurrentStreams = 99;
        public const uint MinMaxConcurrentStreams = 1;

        public const uint MaxMaxConcurrentWrites = 99;
        public const uint MinMaxConcurrentWrites = 1;

        public const int MaxMaxRetries = 100;
        public const int MinMaxRetries = 0;

        /// <summary>
        /// Segment size runs from 8 KiB (8,192 bytes) up to 8 MiB (8,388,608 bytes).
        /// </summary>
        public const ulong MinMaxSegmentSize = 8 * 1024;
        public const ulong MaxMaxSegmentSize = 8 * 1024 * 1024;

        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IEventGenerator _eventGenerator;

        public AgentTransferConfigurator(IAgent owner, IAgentClientFactory agentClientFactory, IConfigurationService agentConfigurationService, IEventGenerator eventGenerator) : base(owner, agentConfigurationService)
        {
            _agentClientFactory = agentClientFactory;
            _eventGenerator = eventGenerator;
        }

        protected override string ConfigurationName
        {
            get { return ConfigName; }
        }

        protected override string LoggedConfigurationName
        {
            get { return LoggedName; }
        }

        protected override void Validate(AgentTransferConfiguration config)
        {
            base.Validate(config);

            // The stored config supplies the current port, so keeping the same port never triggers
            // a port probe.
            AgentTransferConfiguration existing = Read();

            if (!IsPortValid(existing.TransferDataServerPort, config.TransferDataServerPort))
            {
                throw new InvalidOperationException(string.Format(TransferLocalization.Culture, TransferLocalization.SpecifiedPortIsAlreadyInUse, config.TransferDataServerPort));
            }

            var protectedAgent = Owner as IProtectedAgent;
            // Unreachable agents and cloud director agents skip both the writer check and every
            // range check below. Only the port check applies to them.
            if (protectedAgent != null && protectedAgent.IsReachable() && !(protectedAgent.AgentType == AgentType.CloudDirectorAgent))
            {
                try
                {
                    if (config.ExcludedWriterIds == null)
                    {
                        // A null list is replaced with an empty one on the incoming config itself,
                        // so the object that gets written holds an empty collection.
                        config.ExcludedWriterIds = new System.Collections.ObjectModel.Collection<ExcludedWriter>();
                    }
                    else
                    {
                        // The allowed set is the writers the agent reports plus the ASR writer
                        // constant. Fetching it is a live call to the agent with the default
                        // connection timeout and no cancellation.
                        var validIds = _agentClientFactory.Create(Owner.Descriptor).GetWriters(WCFClientBase.ClientTimeoutSettings.DefaultConnectionTimeout, System.Threading.CancellationToken.None).Writers.Select(x => new ExcludedWriter { Id = x.WriterId, Name = x.WriterName }).Concat(new[] { new ExcludedWriter { Id = AgentTransferConfiguration.AsrWriterId, Name = "ASR Writer" } });

                        var invalidIds = config.ExcludedWriterIds.Except(validIds).ToArray();
                        // Rejected writers are listed by name, comma-separated, in the error.
                        if (invalidIds.Any())
                        {
                            throw new ArgumentException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.ExcludedWriterIdsHasInvalidValues, string.Join(",", invalidIds.Select(x => x.Name)), Owner.DisplayName));
                        }
                    }

                    // Converts the tick constants above to TimeSpan for comparison with the
                    // config's TimeSpan fields.
                    Func<long, TimeSpan> toTimeSpan = v => new TimeSpan(v);
                    RangeValidator.CheckInRange(config.MaxConcurrentStreams, MinMaxConcurrentStreams, MaxMaxConcurrentStreams, TransferLocalization.MaxConcurrentStreams);
                    RangeValidator.CheckInRange(config.MaxTransferQueueDepth, MinMaxTransferQueueDepth, MaxMaxTransferQueueDepth, TransferLocalization.MaxTransferQueueDepth);
                    RangeValidator.CheckInRange(config.MaxConcurrentWrites, MinMaxConcurrentWrites, MaxMaxConcurrentWrites, TransferLocalization.MaxConcurrentWrites);
                    RangeValidator.CheckInRange(config.MaxRetries, MinMaxRetries, MaxMaxRetries, TransferLocalization.MaxRetries);
                    RangeValidator.CheckInRange(config.NetworkReadTimeout, toTimeSpan(MinNetworkReadTimeout), toTimeSpan(MaxNetworkReadTimeout), TransferLocalization.NetworkReadTimeout);
                    RangeValidator.CheckInRange(config.NetworkWriteTimeout, toTimeSpan(MinNetworkWriteTimeout), toTimeSpan(MaxNetworkWriteTimeout), TransferLocalization.NetworkWriteTimeout);
                    RangeValidator.CheckInRange(config.SnapshotTimeout, toTimeSpan(MinSnapshotTimeout), toTimeSpan(MaxSnapshotTimeout), TransferLocalization.SnapshotTimeout);
                    RangeValidator.CheckInRange(config.CleanSnapshotTimeout, toTimeSpan(MinCleanSnapshotTimeout), toTimeSpan(MaxCleanSnapshotTimeout), TransferLocalization.CleanSnapshotTimeout);

                    RangeValidator.CheckInRange(config.MaxSegmentSize, MinMaxSegmentSize, MaxMaxSegmentSize, TransferLocalization.MaxSegmentSize);
                }
                catch (ArgumentException ex)
                {
                    // Only ArgumentException, from the writer check or a range check, is wrapped.
                    // Other exceptions pass through unchanged.
                    throw new InvalidConfigurationException(ex);
                }
            }
        }

        protected override void Write(AgentTransferConfiguration config)
        {
            AgentTransferConfiguration existing;
            // If nothing is stored, or the stored config equals the new one, nothing is written
            // and no event or priority notification happens.
            if (!ConfigurationService.TryReadSingleSetting(ConfigurationName, out existing) || !existing.Equals(config))
            {
                base.Write(config);
                
                _eventGenerator.GenerateEvent<AgentTransferConfigurationSetEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));

                // existing is checked because a first-time save has no previous priority to
                // compare.
                if (TransferPriorityChanged != null && existing != null && existing.Priority != config.Priority)
                {
                    TransferPriorityChanged(Owner, new AgentEventArgs(Owner));
                }
            }
        }

        private static bool IsPortValid(uint currentPort, uint newPort)
        {
            // The port counts as free when the next available port at or after newPort is newPort
            // itself. For example, with the current port 8006, asking for 8006 passes without
            // probing. Asking for 8007 passes only if the probe returns 8007.
            return currentPort == newPort || NetworkHelper.GetNextAvailablePortStatic(newPort) == newPort;
        }
    }
}
