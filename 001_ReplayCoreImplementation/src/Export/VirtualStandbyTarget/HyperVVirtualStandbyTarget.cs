/*
 * Reports, starts, stops and re-networks Hyper-V standby virtual machines through WMI, with one
 * class that implements the standby-target contract. Each public operation follows the same path:
 * it opens a WMI connection from the location's server, credentials and Hyper-V version, and finds
 * the machine by its virtual disks location. Then it reads or changes WMI objects, and most change
 * operations raise a notification through the base class. State and adapter queries run over
 * related WMI objects (system settings, synthetic ports, port allocations, switches), while switch
 * lookup picks the WMI class from the connection's Hyper-V version. Operations that change a
 * machine refuse to run while an export job for the same location is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Implementation.Appliance;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.VirtualStandbyTarget
{
    public sealed class HyperVVirtualStandbyTarget : VirtualStandbyTargetBase
    {
        /// <summary>
        /// Upper bound checked before adding an adapter: a machine that already has 8 or more
        /// synthetic adapters gets no new one.
        /// </summary>
        private const int MaxNumberOfVirtualNetworkAdaptersForHyperV = 8;

        private const string HyperVWmiObject = "Msvm_VirtualSystemManagementService";
        private const string ComputerSystemObject = "Msvm_ComputerSystem";
        private const string VirtualSystemSettingDataObject = "Msvm_VirtualSystemSettingData";
        private const string SettingsDefineStateObject = "Msvm_SettingsDefineState";
        private const string SyntheticEthernetPortSettingDataObject = "Msvm_SyntheticEthernetPortSettingData";
        private const string EthernetPortAllocationSettingDataObject = "Msvm_EthernetPortAllocationSettingData";
        private const string VirtualEthernetSwitchObject = "Msvm_VirtualEthernetSwitch";
        private const string VirtualSwitchObject = "Msvm_VirtualSwitch";

        private const string EnabledState = "EnabledState";
        private const string ElementName = "ElementName";
        private const string Name = "Name";

        private const string RequestStateChange = "RequestStateChange";
        private const string RequestedState = "RequestedState";

        private const string ReturnValue = "ReturnValue";

        private const string ParentPropertyName = "Parent";
        /// <summary>
        /// WMI system property holding an object's full path; used to match a port allocation's
        /// Parent and a switch against a HostResource entry.
        /// </summary>
        private const string PathProtertyName = "__PATH";
        private const string HostResourcePropertyName = "HostResource";

        private const string AdapterAddressPropertyName = "Address";

        /// <summary>
        /// Codes accepted from RequestStateChange; any other return value, or no output at all,
        /// makes the state change throw.
        /// </summary>
        private const uint ReturnCodeOk = 0;
        private const uint ReturnCodeTransitionStarted = 0x1000;

        /// <summary>
        /// Numeric values run from Unknown = 0 up to Starting = 10 in declaration order, so
        /// Disabled is 3 and Quiesce is 9; they are compared against the raw EnabledState read from
        /// WMI.
        /// </summary>
        private enum VirtualMachineEnabledState : ushort
        {
            Unknown = 0,
            Other,
            Enabled,
            Disabled,
            ShuttingDown,
            NotApplicable,
            EnabledButOffline,
            InTest,
            Deferred,
            Quiesce,
            Starting
        }

        /// <summary>
        /// Start is 2 and Stop is 3; the value is cast to int and written into RequestedState.
        /// </summary>
        private enum VirtualMachineStateRequest
        {
            Start = 2,
            Stop
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IHyperVWmiConnectionFactory _connectionFactory;
        private readonly IHyperVHelper _helper;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly IHyperVWmiVirtualMachineFactory _hyperVWmiVirtualMachineFactory;
        private readonly IMetadataCacheServiceAdapter _metadataCacheService;
        /// <summary>
        /// Handed to the WMI virtual machine factory when an adapter is created, and not observed
        /// anywhere else in this class.
        /// </summary>
        private readonly CancellationToken _shutdownCancellationToken;

        public HyperVVirtualStandbyTarget(IHyperVWmiConnectionFactory connectionFactory,
            IHyperVHelper helper,
            IBackgroundJobService backgroundJobService,
            IHyperVWmiVirtualMachineFactory hyperVWmiVirtualMachineFactory,
            IMetadataCacheServiceAdapter metadataCacheService,
            IEventGenerator eventGenerator,
            CancellationToken cancellationToken) : base(eventGenerator)
        {
            _connectionFactory = connectionFactory;
            _helper = helper;
            _backgroundJobService = backgroundJobService;
            _hyperVWmiVirtualMachineFactory = hyperVWmiVirtualMachineFactory;
            _metadataCacheService = metadataCacheService;
            _shutdownCancellationToken = cancellationToken;
        }

        [SuppressMessage("Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Exception just means that server is not reachable")]
        public override VirtualStandbyTargetStatusCollection GetVirtualStandbyTargetStatus(
            IList<AgentExportConfiguration> exportConfigurations)
        {
            // Configurations are grouped by host, user and version, so each group makes only one
            // connection attempt and every agent in it shares the resulting hypervisor status.
            var status = new VirtualStandbyTargetStatusCollection();

            IEnumerable<IGrouping<string, AgentExportConfiguration>> hypervServerSwitchesGroups =
                exportConfigurations.GroupBy(GetHyperVHost);

            foreach (IGrouping<string, AgentExportConfiguration> hypervServerSwitchesGroup in hypervServerSwitchesGroups)
            {
                IHyperVWmiConnection hyperVConnection = null;
                // The first configuration's location supplies the connection details for the whole
                // group, including its password, which is not part of the grouping key.
                var first = (HyperVVirtualMachineLocation) hypervServerSwitchesGroup.First().Location;
                var hypervisorStatus = HypervisorStatus.NotPresent;

                try
                {
                    hyperVConnection = GetHyperVConnection(first.HyperVServerAddress,
                        first.UserName,
                        first.Password,
                        first.ExtendedParameters.HyperVVersion);

                    // A missing management service object marks the hypervisor as not present even
                    // when the connection itself succeeded.
                    ManagementObject checkConnectionQuery = hyperVConnection.Wmi.FindManagementObject(HyperVWmiObject);

                    hypervisorStatus = checkConnectionQuery == null
                        ? HypervisorStatus.NotPresent
                        : HypervisorStatus.Present;
                }
                // ReSharper disable once CatchAllClause
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to connect to Hyper-V server: {0}", first.HyperVServerAddress);
                    hypervisorStatus = HypervisorStatus.NotPresent;
                }

                foreach (AgentExportConfiguration exportConfiguration in hypervServerSwitchesGroup)
                {
                    var exportTargetStatus = new VirtualStandbyTargetStatus
                    {
                        AgentId = exportConfiguration.AgentId,
                        HypervisorStatus = hypervisorStatus,
                        VirtualMachineStatus = VirtualMachineStatus.Unknown
                    };

                    // Without a live connection and a present hypervisor, each agent in the group
                    // keeps VirtualMachineStatus.Unknown; otherwise a missing machine becomes
                    // NotExists and a found one is looked up by its WMI Name.
                    if (hyperVConnection != null && hypervisorStatus == HypervisorStatus.Present)
                    {
                        var configuration = (HyperVVirtualMachineLocation) exportConfiguration.Location;

                        ManagementObject virtualMachine = _helper.FindExistingVirtualMachine(hyperVConnection,
                            configuration.VirtualDisksLocation);

                        exportTargetStatus.VirtualMachineStatus = virtualMachine == null
                            ? VirtualMachineStatus.NotExists
                            : GetVirtualMachineStatus(hyperVConnection, (string) virtualMachine[Name]);
                    }

                    status.Add(exportTargetStatus);
                }
            }

            return status;
        }

        public override void StartVirtualMachine(Common.Contracts.Virtualization.VirtualMachineLocation machineLocation)
        {
            // Checked before any connection is opened, so a running export rejects the start
            // without touching the Hyper-V server.
            ThrowIfExportIsRunning(machineLocation);

            var location = (HyperVVirtualMachineLocation) machineLocation;

            IHyperVWmiConnection hyperVConnection = GetHyperVConnection(location.HyperVServerAddress,
                location.UserName,
                location.Password,
                location.ExtendedParameters.HyperVVersion);

            ManagementObject virtualMachine = _helper.FindExistingVirtualMachine(hyperVConnection,
                location.VirtualDisksLocation);

            if (virtualMachine == null)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.VirtualMachineDoesNotExist,
                    machineLocation.Name);

                throw new InvalidOperationException(message);
            }

            // The notification fires only after the state request returned an accepted code,
            // because ChangeVirtualMachineState throws otherwise.
            ChangeVirtualMachineState(virtualMachine, hyperVConnection, VirtualMachineStateRequest.Start);
            NotifyVirtualMachineStarting(machineLocation);
        }

        public override void StopVirtualMachine(Common.Contracts.Virtualization.VirtualMachineLocation machineLocation)
        {
            var location = (HyperVVirtualMachineLocation) machineLocation;

            IHyperVWmiConnection hyperVConnection = GetHyperVConnection(location.HyperVServerAddress,
                location.UserName,
                location.Password,
                location.ExtendedParameters.HyperVVersion);

            ManagementObject virtualMachine = _helper.FindExistingVirtualMachine(hyperVConnection,
                location.VirtualDisksLocation);

            if (virtualMachine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.VirtualMachineDoesNotExist,
                    machineLocation.Name);
                throw new InvalidOperationException(message);
            }

            // Stop is requested the same way as Start; the stopping notification follows only a
            // successful request.
            ChangeVirtualMachineState(virtualMachine, hyperVConnection, VirtualMachineStateRequest.Stop);
            NotifyVirtualMachineStopping(machineLocation);
        }

        public override VirtualMachineSwitchCollection GetAgentVirtualStandbyNetworkSwitches(
            Common.Contracts.Virtualization.VirtualMachineLocation machineLocation)
        {
            var result = new VirtualMachineSwitchCollection();
            var location = (HyperVVirtualMachineLocation) machineLocation;

            IHyperVWmiConnection hyperVConnection = GetHyperVConnection(location.HyperVServerAddress,
                location.UserName,
                location.Password,
                location.ExtendedParameters.HyperVVersion);

            IEnumerable<ManagementObject> result1 = GetSwitchesRaw(hyperVConnection);

            // Select is lazy: WMI values are read when AddRange enumerates, and each switch
            // exposes its display ElementName as Name and its WMI Name as Key.
            IEnumerable<VirtualMachineSwitch> wmiSwitches = result1.Select(s => new VirtualMachineSwitch
            {
                Name = s[ElementName].ToString(),
                Key = s[Name].ToString()
            });

            result.AddRange(wmiSwitches);
            return result;
        }

        public override VirtualMachineNetworkAdapterCollection GetAgentVirtualStandbyNetworkAdapters(
            Common.Contracts.Virtualization.VirtualMachineLocation machineLocation)
        {
            var result = new VirtualMachineNetworkAdapterCollection();
            var location = (HyperVVirtualMachineLocation) machineLocation;

            IHyperVWmiConnection hyperVConnection = GetHyperVConnection(location.HyperVServerAddress,
                location.UserName,
                location.Password,
                location.ExtendedParameters.HyperVVersion);

            ManagementObject virtualMachine = _helper.FindExistingVirtualMachine(hyperVConnection,
                location.VirtualDisksLocation);

            if (virtualMachine == null)
            {
                var message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.VirtualMachineDoesNotExist,
                    location.Name);

                throw new InvalidOperationException(message);
            }

            // Settings are reached through the SettingsDefineState association, and disposing the
            // collection releases the WMI objects once the adapters are read.
            using (ManagementObjectCollection virtualSystemSettings = virtualMachine.GetRelated(
                VirtualSystemSettingDataObject,
                SettingsDefineStateObject))
            {
                // Zero or several setting objects leave the machine's adapters ambiguous, so an
                // empty collection is returned instead of throwing.
                if (virtualSystemSettings.Count != 1)
                {
                    return result;
                }

                ManagementObject virtualMachineSetting =
                    virtualSystemSettings.Cast<ManagementObject>().First();

                using (ManagementObjectCollection portSettings =
                    virtualMachineSetting.GetRelated(SyntheticEthernetPortSettingDataObject))
                {
                    // AddRange enumerates this lazy query inside the using block, before
                    // portSettings is disposed. Each adapter's Name is the port's Address, and its
                    // Switch is null when no connected switch is found.
                    IEnumerable<VirtualMachineNetworkAdapter> result1 = portSettings.Cast<ManagementObject>()
                        .Select(a => new VirtualMachineNetworkAdapter
                        {
                            Name = a[AdapterAddressPropertyName].ToString(),
                            Switch = SelectVirtualMachineSwitch(a, virtualMachineSetting, location)
                        });

                    result.AddRange(result1);
                }
            }

            return result;
        }

        public override void CreateAgentVirtualStandbyNetworkAdapter(
            Common.Contracts.Virtualization.VirtualMachineLocation machineLocation,
            VirtualMachineSwitch targetSwitch)
        {
            ThrowIfExportIsRunning(machineLocation);

            var location = (HyperVVirtualMachineLocation) machineLocation;

            IHyperVWmiConnection hyperVConnection = GetHyperVConnection(location.HyperVServerAddress,
                location.UserName,
                location.Password,
                location.ExtendedParameters.HyperVVersion);

            ManagementObject virtualMachine = _helper.FindExistingVirtualMachine(hyperVConnection,
                location.VirtualDisksLocation);

            if (virtualMachine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.VirtualMachineDoesNotExist,
                    location.Name);

                throw new InvalidOperationException(message);
            }

            // Adapters are only added to a stopped machine; Running, Paused and Unknown statuses
            // all reject the request.
            VirtualMachineStatus currentStatus = GetVirtualMachineStatus(hyperVConnection,
                (string) virtualMachine[Name]);

            if (currentStatus != VirtualMachineStatus.Stopped)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture,
                    ExportLocalization.CannotAddNetworkAdapterVMIsNotStopped,
                    location.Name);

                throw new InvalidOperationException(message);
            }

            // This re-enters the public adapter listing, which opens its own connection and looks
            // the machine up again before counting. For example, 7 existing adapters pass this
            // check, while 8 throw.
            VirtualMachineNetworkAdapterCollection adapters = GetAgentVirtualStandbyNetworkAdapters(machineLocation);

            if (adapters.Count >= MaxNumberOfVirtualNetworkAdaptersForHyperV)
            {
                string message = SafeFormatter.Format(ApplianceLocalization.Culture,
                    ApplianceLocalization.UnableToCreateVirtualNetworkAdapter,
                    MaxNumberOfVirtualNetworkAdaptersForHyperV,
                    location.DisplayExportTypeName);
                throw new UnableToCreateVirtualNetworkAdapterException(message);
            }

            // The cached metadata version is passed to the factory together with the location and
            // the shutdown token.
            Version version = _metadataCacheService.GetCached().Version;

            IHyperVWmiVirtualMachine hyperVVirtualMachine =
                _hyperVWmiVirtualMachineFactory.Create(location.HyperVServerAddress,
                    location.UserName,
                    location.Password,
                    location.VirtualDisksLocation,
                    location.Port,
                    location.ExtendedParameters,
                    version,
                    _shutdownCancellationToken);

            // The WMI machine wrapper is attached to the existing machine by name, description and
            // disks location before the adapter is added.
            hyperVVirtualMachine.InitializeAndAttach(location.Name,
                location.Description,
                location.VirtualDisksLocation);

            string switchName = targetSwitch.Name;

            // A switch given only by Key is resolved to its display name by a case-insensitive key
            // match; if nothing matches, an empty name is passed to AddNetworkAdapter.
            if (string.IsNullOrEmpty(switchName))
            {
                VirtualMachineSwitchCollection switches = GetAgentVirtualStandbyNetworkSwitches(location);
                VirtualMachineSwitch foundSwitch =
                    switches?.FirstOrDefault(s => string.Equals(s.Key, targetSwitch.Key, StringComparison.OrdinalIgnoreCase));

                switchName = foundSwitch?.Name ?? string.Empty;
            }

            hyperVVirtualMachine.AddNetworkAdapter(switchName);
            // The notification is raised only after AddNetworkAdapter returns, so a failure there
            // leaves no creation event.
            NotifyNetworkAdapterCreated(machineLocation);
        }

        private void ThrowIfExportIsRunning(Common.Contracts.Virtualization.VirtualMachineLocation machineLocation)
        {
            // Active export jobs are matched by their request location's Equals against the given
            // location; the first match is enough to reject the call.
            ExportJob exportJob = _backgroundJobService
                .BackgroundJobsProvider.GetActiveJobs<ExportJob>()
                .FirstOrDefault(j => j.Request.Location.Equals(machineLocation));

            if (exportJob == null)
            {
                return;
            }

            string message = SafeFormatter.Format(ExportLocalization.Culture,
                ExportLocalization.CannotStartVirtualMachineExportRunning,
                machineLocation.Name);

            throw new InvalidOperationException(message);
        }

        private static VirtualMachineStatus GetVirtualMachineStatus(IHyperVWmiConnection connection,
            string virtualMachineName)
        {
            // Backslashes are escaped before quotes so that the backslash added in front of a
            // quote is not itself doubled; for example a'b becomes a\'b. A null name becomes an
            // empty string, so the WHERE clause compares Name against ''.
            string query = string.Format(CultureInfo.InvariantCulture,
                "SELECT * FROM {0} WHERE Name = '{1}'",
                ComputerSystemObject,
                virtualMachineName?.Replace("\\", "\\\\").Replace("'", "\\'"));

            // If the query yields no object, the state stays 0, which maps to Unknown; if several
            // match, the last callback wins.
            var virtualMachineState = default(ushort);
            connection.Wmi.ExecuteQuery(query, vm => virtualMachineState = (ushort) vm[EnabledState], true);

            return ToVirtualMachineStatus(virtualMachineState);
        }

        /// <summary>
        /// Finds the switch that one synthetic port is connected to. The port allocation whose
        /// Parent equals the port's path is located first, and the first entry of its HostResource
        /// array is then matched against each switch's path. Null is returned when the allocation,
        /// its resource or the matching switch is absent.
        /// </summary>
        private VirtualMachineSwitch SelectVirtualMachineSwitch(ManagementObject syntheticPortSetting,
            ManagementObject virtualMachineSetting,
            HyperVVirtualMachineLocation machineLocation)
        {
            using (ManagementObjectCollection virtualPortSettings =
                virtualMachineSetting.GetRelated(EthernetPortAllocationSettingDataObject))
            {
                IEnumerable<ManagementObject> objects = virtualPortSettings.Cast<ManagementObject>();

                ManagementObject currentSetting = objects.FirstOrDefault(e =>
                    string.Equals(e[ParentPropertyName].ToString(), syntheticPortSetting[PathProtertyName].ToString()));

                if (currentSetting != null)
                {
                    // HostResource is read as a string array; a missing or differently typed value
                    // becomes null and ends the search.
                    var hostResource = currentSetting[HostResourcePropertyName] as string[];
                    string hostResource1 = hostResource?.FirstOrDefault();

                    if (hostResource1 != null)
                    {
                        // A fresh connection is requested each time a port's switch is resolved,
                        // so listing several adapters makes several connection requests.
                        IHyperVWmiConnection hyperVConnection = GetHyperVConnection(machineLocation.HyperVServerAddress,
                            machineLocation.UserName,
                            machineLocation.Password,
                            machineLocation.ExtendedParameters.HyperVVersion);

                        IEnumerable<ManagementObject> switches = GetSwitchesRaw(hyperVConnection);

                        ManagementObject currentSwitch = switches.FirstOrDefault(s =>
                            hostResource1.Equals(s[PathProtertyName].ToString()));

                        if (currentSwitch != null)
                        {
                            return new VirtualMachineSwitch
                            {
                                Name = currentSwitch[ElementName].ToString(),
                                Key = currentSwitch[Name].ToString()
                            };
                        }
                    }
                }
            }

            return null;
        }

        private static IEnumerable<ManagementObject> GetSwitchesRaw(IHyperVWmiConnection connection)
        {
            HyperVVersion connectionVersion = connection.Version;

            // Callers get an empty sequence here, not null.
            if (connectionVersion == HyperVVersion.Unknown)
            {
                return Enumerable.Empty<ManagementObject>();
            }

            // Hyper-V 2012 and 2012 R2 use Msvm_VirtualEthernetSwitch; every other known version
            // queries Msvm_VirtualSwitch.
            string query = string.Format(CultureInfo.InvariantCulture,
                "SELECT * FROM {0}",
                (connectionVersion == HyperVVersion.V2012 || connectionVersion == HyperVVersion.V2012R2)
                    ? VirtualEthernetSwitchObject
                    : VirtualSwitchObject);

            return connection.Wmi.ExecuteQuery(query, true);
        }

        /// <summary>
        /// Turns a null connection from the factory into an InvalidOperationException naming the
        /// host, so callers never receive a null connection.
        /// </summary>
        private IHyperVWmiConnection GetHyperVConnection(string host,
            string userName,
            string password,
            HyperVVersion version)
        {
            IHyperVWmiConnection result = _connectionFactory.Create(host, userName, password, version);

            if (result != null)
            {
                return result;
            }

            string message = SafeFormatter.Format(ExportLocalization.Culture,
                ExportLocalization.CannotConnectToHyperVServer,
                host);

            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Builds the grouping key as address-user-version, for example hv01-admin-V2012R2. The
        /// password is left out, so locations that differ only in password fall into one group.
        /// </summary>
        private static string GetHyperVHost(AgentExportConfiguration configuration)
        {
            var location = (HyperVVirtualMachineLocation) configuration.Location;

            return string.Format(CultureInfo.InvariantCulture,
                "{0}-{1}-{2}",
                location.HyperVServerAddress,
                location.UserName,
                location.ExtendedParameters.HyperVVersion);
        }

        /// <summary>
        /// Disabled is the only state reported as Stopped. ShuttingDown and Starting count as
        /// Running, and Deferred and Quiesce count as Paused. Values outside 0 to 10 fall to the
        /// default branch and become Unknown.
        /// </summary>
        private static VirtualMachineStatus ToVirtualMachineStatus(ushort wmiStatusValue)
        {
            switch ((VirtualMachineEnabledState) wmiStatusValue)
            {
                case VirtualMachineEnabledState.Disabled:
                    return VirtualMachineStatus.Stopped;
                case VirtualMachineEnabledState.Unknown:
                case VirtualMachineEnabledState.Other:
                case VirtualMachineEnabledState.NotApplicable:
                case VirtualMachineEnabledState.EnabledButOffline:
                case VirtualMachineEnabledState.InTest:
                    return VirtualMachineStatus.Unknown;
                case VirtualMachineEnabledState.Enabled:
                case VirtualMachineEnabledState.ShuttingDown:
                case VirtualMachineEnabledState.Starting:
                    return VirtualMachineStatus.Running;
                case VirtualMachineEnabledState.Deferred:
                case VirtualMachineEnabledState.Quiesce:
                    return VirtualMachineStatus.Paused;
                default:
                    return VirtualMachineStatus.Unknown;
            }
        }

        private static void ChangeVirtualMachineState(ManagementObject virtualMachine,
            IHyperVWmiConnection connection,
            VirtualMachineStateRequest newState)
        {
            // Input parameters come from the machine's RequestStateChange method definition, so
            // only RequestedState needs to be set before the call.
            ManagementBaseObject inParameters = connection.Wmi.GetMethodParameters(virtualMachine,
                RequestStateChange);

            inParameters[RequestedState] = (int) newState;
            ManagementBaseObject outParameters = connection.Wmi.InvokeObject(virtualMachine,
                RequestStateChange,
                inParameters);

            // A transition-started or OK return code counts as success, since a state change may
            // finish asynchronously; a null result or any other code ends in the generic
            // state-change exception.
            if (outParameters != null)
            {
                var returnValue = (uint) outParameters[ReturnValue];

                if (returnValue == ReturnCodeTransitionStarted || returnValue == ReturnCodeOk)
                {
                    return;
                }
            }

            throw new InvalidOperationException(ExportLocalization.CannotChangeVirtualMachineState);
        }
    }
}
