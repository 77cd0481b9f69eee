/*
 * Enforces an appliance's minimum snapshot interval on agent protection schedules, on top of the
 * base protection configurator. Validate rejects a schedule in which any interval item steps more
 * often than the limit, or starts less than the limit after the previous item's start on the same
 * day, unless the agent is Hyper-V. Read does not fail on such a stored schedule: it builds an
 * adjusted copy with merged items and raised steps, raises a configuration-changed event, logs a
 * warning, writes the copy and returns it. The configuration is re-read whenever the version
 * limitations change and the protection limitation is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Limitation;
using Replay.Core.Contracts.Transfer.TransferSchedule;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.Transfer.Scheduling;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Agents.Configuration
{
	public class AgentProtectionLimitedConfigurator : AgentProtectionConfigurator
	{
		/// <summary>
		/// Supplies the current protection limitation, which is read again on every call, so limit
		/// changes take effect without recreating this object.
		/// </summary>
		readonly IVersionLimitationManager _versionLimitationManager;

		public AgentProtectionLimitedConfigurator(IAgent owner, IEventGenerator eventGenerator,
		                                          IEncryptionKeyService encryptionKeyService,
		                                          IConfigurationService agentConfigurationService,
		                                          IAgentsSnapshotsAgendaProvider agentsSnapshotsAgendaProvider,
		                                          IVersionLimitationManager versionLimitationManager,
		                                          IAgentsProvider agentsProvider)
			: base(owner, eventGenerator, encryptionKeyService, agentConfigurationService, agentsSnapshotsAgendaProvider, agentsProvider)
		{
			_versionLimitationManager = versionLimitationManager;
			// When the limitations change, the stored configuration is read again so that Read can
			// bring it within the new minimum interval.
			versionLimitationManager.VersionLimitationsChanged += (sender, limitations) =>
				{
					if (limitations.ProtectionLimitations.IsEnabled())
					{
						Read();
					}
				};
		}

		protected override AgentProtectionConfiguration Read()
		{
			// The restriction check runs on the configuration as stored, so a schedule saved under
			// looser limits is caught when it is loaded.
			AgentProtectionConfiguration config = base.Read();
			try
			{
				ThrowIfIntervalIsLessThanRestricted(config);
			}
			catch (ApplianceRestrictionException notSupportedException)
			{
				// The adjusted schedule goes into a clone, so the configuration as read stays
				// intact and both versions can be passed to Write.
				AgentProtectionConfiguration adjustedConfig = DataContractCloning.Clone(config);
				adjustedConfig.ProtectionGroups =
					GetAdjustedProtectionConfigs(adjustedConfig.ProtectionGroups, _versionLimitationManager.VersionLimitation.ProtectionLimitations.MinSnapshotInterval);
				_versionLimitationManager
					.EventGenerator
					.GenerateEvent<AgentProtectionConfigurationChangedEvent, ProtectionEventDetailsInfo>(new ProtectionEventDetailsInfo(Owner.Id));
				Logger.WarnException(notSupportedException,
				                     SafeFormatter.Format(CultureInfo.InvariantCulture,
				                                          "Identified attempt to use agent protection configuration that is not allowed for the current appliance. Adjusted permitted configuration will be used."));
				// Only the adjusted copy is returned, and the caller never sees the restricted
				// configuration.
				Write(config, adjustedConfig);
				config = adjustedConfig;
			}
			return config;
		}

		protected override void Validate(AgentProtectionConfiguration config)
		{
			// The appliance restriction is checked before the base rules, so a too-frequent
			// schedule is rejected with the friendly limit message.
			ThrowIfIntervalIsLessThanRestricted(config);
			base.Validate(config);
		}

		protected override void Adjust(AgentProtectionConfiguration config)
		{
			// Raises each interval item's step to at least the minimum, in place. Unlike the
			// restriction check, this does not exempt Hyper-V agents and does not look at how
			// close item start times are.
			if (!_versionLimitationManager.VersionLimitation.ProtectionLimitations.IsEnabled())
			{
				return;
			}
			TimeSpan minInterval = _versionLimitationManager.VersionLimitation.ProtectionLimitations.MinSnapshotInterval;
			config.ProtectionGroups.ForEach(pg => pg.TransferScheduleConfiguration.AgendasForDays.ForEach(agendaForDay =>
				{
					foreach (IntervalTransferScheduleItem timeIntervalSchedule in agendaForDay.Value.TransferScheduleItems.OfType<IntervalTransferScheduleItem>())
					{
						if (timeIntervalSchedule.Step < minInterval)
						{
							timeIntervalSchedule.Step = minInterval;
						}
					}
				}));
		}

		void ThrowIfIntervalIsLessThanRestricted(AgentProtectionConfiguration config)
		{
			// There is nothing to check when the protection limitation is off, and Hyper-V agents
			// are exempt.
			if (!_versionLimitationManager.VersionLimitation.ProtectionLimitations.IsEnabled() ||
			    Owner.AgentType == AgentType.Hyperv)
			{
				return;
			}
			TimeSpan minInterval = _versionLimitationManager.VersionLimitation.ProtectionLimitations.MinSnapshotInterval;
			if (config.ProtectionGroups.Any(pg => pg.TransferScheduleConfiguration.AgendasForDays.Any(agendaForDay =>
				                                                                                     {
					                                                                                     IntervalTransferScheduleItem previous = null;
					                                                                                     // Items are walked in start-time order, so each one
					                                                                                     // is compared with the item that starts just before
					                                                                                     // it.
					                                                                                     foreach (IntervalTransferScheduleItem transfersSchedule in agendaForDay.Value.TransferScheduleItems.OfType<IntervalTransferScheduleItem>().OrderBy(ts => ts.StartTime))
					                                                                                     {
						                                                                                     if (transfersSchedule.Step < minInterval)
						                                                                                     {
							                                                                                     return true;
						                                                                                     }
						                                                                                     if (previous == null)
						                                                                                     {
							                                                                                     previous = transfersSchedule;
							                                                                                     continue;
						                                                                                     }
						                                                                                     // With a 1-hour minimum, items starting at 08:00 and
						                                                                                     // 08:30 fail here, because 08:00 + 1h = 09:00 is
						                                                                                     // later than 08:30.
						                                                                                     if (previous.StartTime.Add(minInterval) > transfersSchedule.StartTime)
						                                                                                     {
							                                                                                     return true;
						                                                                                     }
					                                                                                     }
					                                                                                     return false;
				                                                                                     })))
			{
				throw new ApplianceRestrictionException(NotSupportedFriendlyMessage());
			}
		}

		/// <summary>
		/// Builds the limit text from the Hours and Minutes parts of the TimeSpan: 1h30m gives "1"
		/// with the singular hour word, then "30" with the minutes word. The Days part is ignored,
		/// and if both parts are zero the limit text is empty.
		/// </summary>
		string NotSupportedFriendlyMessage()
		{
			StringBuilder builder = new StringBuilder();
			TimeSpan minSnapshotInterval = _versionLimitationManager.VersionLimitation.ProtectionLimitations.MinSnapshotInterval;
			if (minSnapshotInterval.Hours > 0)
			{
				builder.Append(SafeFormatter.Format(AgentsLocalization.Culture, "{0} {1}", minSnapshotInterval.Hours, minSnapshotInterval.Hours == 1 ? AgentsLocalization.Hour : AgentsLocalization.Hours));
			}
			if (minSnapshotInterval.Minutes > 0)
			{
				if (minSnapshotInterval.Hours > 0)
				{
					builder.Append(" ");
				}
				builder.Append(SafeFormatter.Format(AgentsLocalization.Culture, "{0} {1}", minSnapshotInterval.Minutes, AgentsLocalization.Minutes));
			}
			return SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.NotSupportedSnapshotFrequency,
			                            _versionLimitationManager.VersionLimitation.ProductAlias, builder);
		}

		/// <summary>
		/// Builds new groups in which each day's interval items, sorted by start, are copied into a
		/// fresh schedule. Items closer than the minimum are merged, and every step is raised to at
		/// least the minimum. Items that are not interval items are not copied.
		/// </summary>
		static AgentProtectionGroupConfigurationCollection GetAdjustedProtectionConfigs(AgentProtectionGroupConfigurationCollection groups, TimeSpan minInterval)
		{
			AgentProtectionGroupConfigurationCollection result = new AgentProtectionGroupConfigurationCollection();
			groups.ForEach(pg =>
				{
					TransferScheduleConfiguration transferScheduleConfiguration = TransferScheduleConfigurationFactory.Create(false);
					foreach (KeyValuePair<DayOfWeek, TransfersAgenda> agendaForDay in pg.TransferScheduleConfiguration.AgendasForDays)
					{
						IntervalTransferScheduleItem processingProtection = null;
						foreach (IntervalTransferScheduleItem transfersSchedule in agendaForDay.Value.TransferScheduleItems.OfType<IntervalTransferScheduleItem>().OrderBy(ts => ts.StartTime))
						{
							if (processingProtection == null)
							{
								// The first item of each day is copied rather than reused, so
								// raising its step or extending its end leaves the source group
								// untouched.
								processingProtection = new IntervalTransferScheduleItem(transfersSchedule);
								transferScheduleConfiguration[agendaForDay.Key].TransferScheduleItems.Add(processingProtection);
								if (processingProtection.Step < minInterval)
								{
									processingProtection.Step = minInterval;
								}
								continue;
							}
							if (processingProtection.EndTime < transfersSchedule.StartTime)
							{
								// With a 1-hour minimum, 08:00–08:20 followed by 08:40–10:00
								// merges into 08:00–10:00, because 09:00 >= 08:40. Followed
								// instead by 10:30–12:00, the second item starts its own copy. A
								// merged item keeps the first item's step.
								if (processingProtection.StartTime.Add(minInterval) >= transfersSchedule.StartTime)
								{
									processingProtection.EndTime = transfersSchedule.EndTime;
								}
								else
								{
									processingProtection = new IntervalTransferScheduleItem(transfersSchedule);
									transferScheduleConfiguration[agendaForDay.Key].TransferScheduleItems.Add(processingProtection);
									if (processingProtection.Step < minInterval)
									{
										processingProtection.Step = minInterval;
									}
								}
							}
							else if (processingProtection.EndTime < transfersSchedule.EndTime)
							{
								// An item starting within the current one is absorbed, and the end
								// moves only if the item ends later.
								processingProtection.EndTime = transfersSchedule.EndTime;
							}
						}
					}
					// Each group keeps its id, volumes and snapshot timing, and only the transfer
					// schedule is replaced.
					result.Add(new AgentProtectionGroupConfiguration
						{
							CurrentProtectionInterval = pg.CurrentProtectionInterval,
							Id = pg.Id,
							NextSnap = pg.NextSnap,
							TransferScheduleConfiguration = transferScheduleConfiguration,
							VolumeNames = pg.VolumeNames
						});
				});
			return result;
		}
	}
}
