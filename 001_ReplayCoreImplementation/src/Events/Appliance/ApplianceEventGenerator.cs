/*
 * Turns appliance-side happenings into events published through the shared event generator. The
 * constructor subscribes to the diagnostics service's status-change event and the backup
 * scheduler's configuration callback. After that, both handlers publish events on their own with
 * no further call. GenerateApplianceEvent is the pull side: a caller hands in a details object,
 * and its runtime type picks the event type from a fixed static map. Types not in the map are
 * dropped without error. Only this explicit call checks that the installation is an appliance; the
 * two handlers publish regardless.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Core.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Events;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Events.Appliance
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "In this particular case this is expected")]
    public class ApplianceEventGenerator : IApplianceEventGenerator
    {
        /// <summary>
        /// Only the generator and features provider are stored. The diagnostics and scheduler
        /// services are used just to attach the two handlers, and this class never detaches them.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "In this particular case this is expected")]
        public ApplianceEventGenerator(IEventGenerator eventGenerator, ICoreFeaturesProvider coreFeaturesProvider, IApplianceDiagnosticsService applianceDiagnosticsService, IWindowsBackupTaskSchedulerService windowsBackupTaskSchedulerService)
        {
            _generator = eventGenerator;
            _coreFeaturesProvider = coreFeaturesProvider;

            applianceDiagnosticsService.ApplianceStatusChangedEvent += OnApplianceStatusChanged;
            windowsBackupTaskSchedulerService.WindowsBackupConfigurationChangedCallback += OnWindowsBackupConfigurationChanged;
        }

        public void GenerateApplianceEvent(ApplianceDetailsInfo applianceEvent)
        {
            // The appliance check comes before the map lookup, so even an unmapped details type
            // throws NotSupportedException on a non-appliance installation.
            if (!_coreFeaturesProvider.IsAppliance)
            {
                throw new NotSupportedException(SafeFormatter.Format(EventsLocalization.Culture, EventsLocalization.AvailableOnlyToApplianceInstallation));
            }

            // GetType gives the runtime type, so a subclass of a mapped details type does not
            // match its parent's entry, and a null argument throws NullReferenceException here.
            Type eventType = applianceEvent.GetType();

            if (_eventsMap.ContainsKey(eventType))
            {
                // The non-generic overload takes the event type as a value, which is why the map
                // stores Type objects instead of using generic arguments.
                _generator.GenerateEvent(_eventsMap[eventType], applianceEvent);
            }
        }

        #region EventHandlers

        private void OnApplianceStatusChanged(object sender, ApplianceStatusChangedEventArgs e)
        {
            // The status is converted to a localized string before publishing, so the event
            // carries display text rather than the enum value.
            _generator.GenerateEvent<ApplianceStatusChangedEvent, ApplianceDetailsInfo>(new ApplianceDetailsInfo
            {
                Status = e.Status.ToLocalizedString()
            });
        }

        private void OnWindowsBackupConfigurationChanged(bool configurationDeleted, string message)
        {
            // The scheduler's flag alone selects between the deleted and configured policy events,
            // and the message passes through unchanged in both.
            if (configurationDeleted)
            {
                _generator.GenerateEvent<WindowsBackupPolicyDeletedEvent, WindowsBackupPolicyDetailsInfo>(new WindowsBackupPolicyDetailsInfo
                {
                    EventMessage = message,
                });
            }
            else
            {
                _generator.GenerateEvent<WindowsBackupPolicyConfiguredEvent, WindowsBackupPolicyDetailsInfo>(new WindowsBackupPolicyDetailsInfo
                {
                    EventMessage = message,
                });
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Static and never written after initialization, so all instances share it and lookups
        /// need no lock. For example, a StorageHardwareWarningDetailsInfo argument yields
        /// StorageHardwareWarningEvent.
        /// </summary>
        private static readonly Dictionary<Type, Type> _eventsMap = new Dictionary<Type, Type>
        {
            {typeof(StorageHardwareInfoDetailsInfo), typeof(StorageHardwareInfoEvent)},
            {typeof(StorageHardwareWarningDetailsInfo), typeof(StorageHardwareWarningEvent)},
            {typeof(StorageHardwareErrorDetailsInfo), typeof(StorageHardwareErrorEvent)},
        };

        private readonly IEventGenerator _generator;
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;

        #endregion
    }
}
