/*
 * Presents an ESX(i) server as a virtual standby target: it reports hypervisor and virtual machine
 * status for export configurations, powers standby machines on and off, lists host port groups as
 * switches, maps a machine's adapters to those switches and adds new adapters. Every operation
 * casts the location to VmwareEsxVirtualMachineLocation, gets a server through GetEsxServer, which
 * refreshes its connection, and finds the machine with GetVirtualMachine, which matches by Uuid
 * when one is set and by name otherwise. Start and adapter creation first refuse to act while an
 * export job for the same location is active. After the vSphere call succeeds, the base-class
 * notify methods report the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VimApi;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Export.VirtualStandbyTarget;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Appliance;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Export.VirtualStandbyTarget
{
    /// <summary>
    /// Every location handed to this class must be a VmwareEsxVirtualMachineLocation; the direct
    /// casts throw InvalidCastException for any other type.
    /// </summary>
    public sealed class EsxiVirtualStandbyTarget : VirtualStandbyTargetBase
    {
        /// <summary>
        /// Adapter creation is refused once a machine has this many adapters or more, so a machine
        /// created through this class ends up with at most ten.
        /// </summary>
        private const int MaxNumberOfVirtualNetworkAdaptersForEsxi = 10;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IVSphereService _vsphereService;

        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Passed to every power, shutdown, adapter and connection-refresh call so that those calls
        /// can be cancelled at shutdown.
        /// </summary>
        private readonly System.Threading.CancellationToken _shutdownCancellationToken;

        public EsxiVirtualStandbyTarget(
            IVSphereService vsphereService,
            IBackgroundJobService backgroundJobService,
            IEventGenerator eventGenerator,
            System.Threading.CancellationToken shutdownCancellationToken)
            : base(eventGenerator)
        {
            _vsphereService = vsphereService;
            _backgroundJobService = backgroundJobService;
            _shutdownCancellationToken = shutdownCancellationToken;
        }

        /// <summary>
        /// Connects once per server group rather than once per agent. A failed connection marks
        /// every agent in that group NotConnected. A failure while reading one machine is logged,
        /// and that agent keeps whatever machine status had been set so far.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception just means that server is not reachable")]
        public override VirtualStandbyTargetStatusCollection GetVirtualStandbyTargetStatus(IList<AgentExportConfiguration> exportConfigurations)
        {
            VirtualStandbyTargetStatusCollection result = new VirtualStandbyTargetStatusCollection();

            // The grouping key joins host, port and user name, for example "esx1", 443, "root"
            // gives "esx1-443-root"; the password is not part of the key.
            var hostGroups = exportConfigurations.GroupBy(GetEsxiHost);

            foreach (var hostGroup in hostGroups)
            {
                IList<IEsxVirtualMachine> machines = null;
                // The connection for the whole group uses the first configuration's credentials.
                VmwareEsxVirtualMachineLocation vm = (VmwareEsxVirtualMachineLocation)hostGroup.First().Location;
                HypervisorStatus status = HypervisorStatus.Down;
                try
                {
                    IEsxServerInternal server = this.GetEsxServer(vm.VcenterHost, vm.VcenterPort, vm.UserName, vm.Password);
                    // The machine list is materialized once so every configuration in the group
                    // searches the same snapshot without querying the server again.
                    machines = server.VirtualMachines.ToList();
                    status = HypervisorStatus.Connected;
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to connect to ESX server: {0}:{1}", vm.VcenterHost, vm.VcenterPort);
                    status = HypervisorStatus.NotConnected;
                }

                foreach (AgentExportConfiguration conf in hostGroup)
                {
                    var esxStatus = new VirtualStandbyTargetStatus
                    {
                        AgentId = conf.AgentId,
                        HypervisorStatus = status,
                        VirtualMachineStatus = VirtualMachineStatus.None
                    };

                    // Machine lookup runs only after a successful connection; otherwise the agent
                    // is reported with VirtualMachineStatus.None.
                    if (machines != null && status == HypervisorStatus.Connected)
                    {
                        try
                        {
                            var machine = GetVirtualMachine(conf.Location, machines);

                            if (machine == null)
                            {
                                esxStatus.VirtualMachineStatus = VirtualMachineStatus.NotFound;
                            }
                            else
                            {
                                // Maintenance mode overrides the hypervisor status for this agent
                                // only, not for the rest of the group.
                                if (machine.HostSystem.IsMaintenanceModeEnabled())
                                {
                                    esxStatus.HypervisorStatus = HypervisorStatus.InMaintenanceMode;
                                }

                                esxStatus.VirtualMachineStatus = VirtualMachineStatus.Found;
                                // Status is set to Found before the summary is fetched, so if
                                // GetSummary throws, the agent is reported as Found rather than
                                // None.
                                var summary = machine.GetSummary(true);

                                if (summary.IsPoweredOn)
                                {
                                    esxStatus.VirtualMachineStatus = VirtualMachineStatus.Running;
                                }
                                // Paused is checked after powered-on, so a summary reporting both
                                // yields Suspended.
                                if (summary.IsPaused)
                                {
                                    esxStatus.VirtualMachineStatus = VirtualMachineStatus.Suspended;
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            _logger.WarnException(ex, "Failed to retrieve current state of the virtual machine: {0}", conf.Location.Name);
                        }
                    }

                    result.Add(esxStatus);
                }
            }

            return result;
        }

        public override void StartVirtualMachine(VirtualMachineLocation machineLocation)
        {
            // Refuses to power on a machine that an export job is still writing to.
            this.ThrowIfExportIsRunning(machineLocation);

            var location = (VmwareEsxVirtualMachineLocation)machineLocation;
            IEsxServerInternal server = this.GetEsxServer(location.VcenterHost, location.VcenterPort, location.UserName, location.Password);
            EsxVirtualMachine machine = GetVirtualMachine(location, server.VirtualMachines);

            if (machine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachineDoesNotExist, machineLocation.Name);
                throw new InvalidOperationException(message);
            }

            // The start notification is raised only after PowerOn returns; if PowerOn throws, no
            // event is generated.
            machine.PowerOn(_shutdownCancellationToken);
            this.NotifyVirtualMachineStarting(machineLocation);
        }

        /// <summary>
        /// Unlike start, stopping does not check for a running export job.
        /// </summary>
        public override void StopVirtualMachine(VirtualMachineLocation machineLocation)
        {
            var location = (VmwareEsxVirtualMachineLocation)machineLocation;
            IEsxServerInternal server = this.GetEsxServer(location.VcenterHost, location.VcenterPort, location.UserName, location.Password);
            EsxVirtualMachine machine = GetVirtualMachine(location, server.VirtualMachines);

            if (machine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachineDoesNotExist, machineLocation.Name);
                throw new InvalidOperationException(message);
            }

            // Passes a one-second TimeSpan and the shutdown token; the stopping notification
            // follows only if Shutdown returns without throwing.
            machine.Shutdown(TimeSpan.FromSeconds(1.0), _shutdownCancellationToken);
            this.NotifyVirtualMachineStopping(machineLocation);
        }

        /// <summary>
        /// Each host port group becomes a switch whose name comes from the port group spec and
        /// whose key comes from the port group key.
        /// </summary>
        public override VirtualMachineSwitchCollection GetAgentVirtualStandbyNetworkSwitches(VirtualMachineLocation machineLocation)
        {
            var result = new VirtualMachineSwitchCollection();

            IEnumerable<HostPortGroup> groups = this.GetAgentVirtualStandbyPortGroupsInternal(machineLocation);
            result.AddRange(groups.Select(pg => new VirtualMachineSwitch()
            {
                Name = pg.spec.name,
                Key = pg.key
            }));

            return result;
        }

        public override VirtualMachineNetworkAdapterCollection GetAgentVirtualStandbyNetworkAdapters(VirtualMachineLocation machineLocation)
        {
            var result = new VirtualMachineNetworkAdapterCollection();

            var location = (VmwareEsxVirtualMachineLocation)machineLocation;
            IEsxServerInternal server = this.GetEsxServer(location.VcenterHost, location.VcenterPort, location.UserName, location.Password);
            // The server is fetched again for the port groups below, so its connection is
            // refreshed a second time in this call.
            EsxVirtualMachine machine = GetVirtualMachine(location, server.VirtualMachines);

            if (machine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachineDoesNotExist, machineLocation.Name);
                throw new InvalidOperationException(message);                
            }

            Replay.Common.Contracts.Metadata.Network.NetworkAdapterCollection adapters = machine.NetworkAdapters;
            var portGroups = this.GetAgentVirtualStandbyPortGroupsInternal(location);

            // An adapter's switch is found by matching its description to a port group name; when
            // nothing matches, Switch is null.
            result.AddRange(adapters.Select(a => new VirtualMachineNetworkAdapter
            {
                Name = a.ProductName,
                Switch = SelectSwitchForAdapter(a.Description, portGroups)
            }));

            return result;
        }

        public override void CreateAgentVirtualStandbyNetworkAdapter(VirtualMachineLocation machineLocation, VirtualMachineSwitch targetSwitch)
        {
            // The checks run in this order: no active export, machine exists, machine powered off,
            // adapter limit not reached, and target port group found.
            this.ThrowIfExportIsRunning(machineLocation);

            var location = (VmwareEsxVirtualMachineLocation)machineLocation;
            IEsxServerInternal server = this.GetEsxServer(location.VcenterHost, location.VcenterPort, location.UserName, location.Password);
            EsxVirtualMachine machine = GetVirtualMachine(location, server.VirtualMachines);

            if (machine == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.VirtualMachineDoesNotExist, location.Name);
                throw new InvalidOperationException(message);
            }

            var summary = machine.GetSummary(true);

            if (summary.IsPoweredOn)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.CannotAddNetworkAdapterVMIsNotStopped, location.Name);
                throw new InvalidOperationException(message);
            }

            // With ten adapters already present (10 >= 10), creation is refused and the message
            // reports the limit and the export type name.
            if (machine.NetworkAdapters.Count >= MaxNumberOfVirtualNetworkAdaptersForEsxi)
            {
                string message = SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.UnableToCreateVirtualNetworkAdapter, MaxNumberOfVirtualNetworkAdaptersForEsxi, location.DisplayExportTypeName);
                throw new UnableToCreateVirtualNetworkAdapterException(message);
            }

            IEnumerable<HostPortGroup> availableGroups = this.GetAgentVirtualStandbyPortGroupsInternal(machineLocation);
            // A port group with an empty key never matches; keys are compared exactly, with case
            // sensitivity.
            HostPortGroup targetPortGroup = availableGroups.FirstOrDefault(pg => !string.IsNullOrEmpty(pg.key) && string.Equals(pg.key, targetSwitch.Key));

            if (targetPortGroup == null)
            {
                string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.PortGroupNotFound, targetSwitch.Key);
                throw new UnableToCreateVirtualNetworkAdapterException(message);
            }

            // The adapter is attached by port group name, although the port group was selected by
            // its key.
            machine.AddNetworkAdapter(targetPortGroup.spec.name, _shutdownCancellationToken);
            this.NotifyNetworkAdapterCreated(machineLocation);
        }

        private void ThrowIfExportIsRunning(VirtualMachineLocation machineLocation)
        {
            var provider = _backgroundJobService.BackgroundJobsProvider;

            // Relies on the location's Equals to decide whether the job targets this machine; only
            // active ExportJob instances are checked.
            var exportJob = provider.GetActiveJobs<ExportJob>().FirstOrDefault(j => j.Request.Location.Equals(machineLocation));
            if (exportJob == null)
                return;

            string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.CannotStartVirtualMachineExportRunning, machineLocation.Name);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// A null result, or a server that does not implement IEsxServerInternal, gives a localized
        /// InvalidOperationException naming the host and port. Otherwise the connection is
        /// refreshed before the server is returned.
        /// </summary>
        private IEsxServerInternal GetEsxServer(string host, int port, string userName, string password)
        {
            IEsxServerInternal result = _vsphereService.GetEsxServer(host, port, userName, password) as IEsxServerInternal;

            if (result != null)
            {
                result.Connection.RefreshConnection(_shutdownCancellationToken);
                return result;
            }

            string message = SafeFormatter.Format(ExportLocalization.Culture, ExportLocalization.CannotConnectToEsxServer, host, port);
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Returns null for a location that is not an ESX location. With a Uuid, the match ignores
        /// case and uses SingleOrDefault, so two machines with the same Uuid cause an
        /// InvalidOperationException. Without a Uuid, the first machine whose name matches,
        /// ignoring case, is returned. The Cast throws InvalidCastException if any machine is not
        /// an EsxVirtualMachine.
        /// </summary>
        private static EsxVirtualMachine GetVirtualMachine(IVirtualMachineLocation location, IEnumerable<IEsxVirtualMachine> machines)
        {
            // here we are only supporting ESX(i) at the moment
            var esxLocation = location as IVmwareEsxVirtualMachineLocation;

            if (esxLocation == null)
                return null;

            // Must get them all into a List before running LINQ operations over it, because 
            // MachineDoesNotExistException needs to be expecially handled in VSphere service.
            List<EsxVirtualMachine> machinesList = machines.Cast<EsxVirtualMachine>().ToList();

            return !string.IsNullOrEmpty(esxLocation.Uuid)
                ? machinesList.SingleOrDefault(m => !string.IsNullOrEmpty(m.Uuid) && m.Uuid.Equals(esxLocation.Uuid, StringComparison.OrdinalIgnoreCase))
                : machinesList.FirstOrDefault(m => !string.IsNullOrEmpty(m.Name) && m.Name.Equals(esxLocation.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds the grouping key used by GetVirtualStandbyTargetStatus, formatted with the
        /// invariant culture so the port number is written the same way everywhere.
        /// </summary>
        private static string GetEsxiHost(AgentExportConfiguration configuration)
        {
            var vcenterLocation = (VmwareEsxVirtualMachineLocation)configuration.Location;
            string hostSystemText = string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", vcenterLocation.VcenterHost, vcenterLocation.VcenterPort, vcenterLocation.UserName);
            return hostSystemText;
        }

        /// <summary>
        /// Returns the host's port group array as held in the server's network info, after
        /// GetEsxServer has refreshed the connection.
        /// </summary>
        private IEnumerable<HostPortGroup> GetAgentVirtualStandbyPortGroupsInternal(VirtualMachineLocation machineLocation)
        {
            var location = (VmwareEsxVirtualMachineLocation)machineLocation;
            IEsxServerInternal server = this.GetEsxServer(location.VcenterHost, location.VcenterPort, location.UserName, location.Password);

            return server.ServerNetworkInfo.portgroup;
        }

        /// <summary>
        /// Port groups with no spec or an empty name are skipped. The first port group whose name
        /// equals the adapter description, ignoring case, is returned as a switch. For example, a
        /// description of "vm network" matches a port group named "VM Network".
        /// </summary>
        private static VirtualMachineSwitch SelectSwitchForAdapter(string adapterDescription, IEnumerable<HostPortGroup> availablePortGroups)
        {
            HostPortGroup targetPortGroup = availablePortGroups.FirstOrDefault(pg => pg.spec != null &&
                                                                                     !string.IsNullOrEmpty(pg.spec.name) &&
                                                                                     string.Equals(pg.spec.name, adapterDescription, StringComparison.OrdinalIgnoreCase));

            return targetPortGroup == null
                ? null
                : new VirtualMachineSwitch { Name = targetPortGroup.spec.name, Key = targetPortGroup.key };
        }
    }
}
