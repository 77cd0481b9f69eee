/*
 * Leaves every hypervisor operation abstract, so each kind of location supplies its own status,
 * power and network code. It keeps the event generator for subclasses and offers three protected
 * helpers that subclasses can call around starting, stopping or adding a network adapter. Each
 * helper rejects a null location and otherwise only writes an Info log line with the machine's
 * name and export type name. None of them uses EventGenerator.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization;
using Replay.Core.Contracts.Events;
using Replay.Logging;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// What every virtual standby target shares: the event generator and the notes that a standby
    /// machine is being started or stopped by a person.
    /// </summary>
    public abstract class VirtualStandbyTargetBase : IVirtualStandbyTarget
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of every subclass.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Stores the generator as given. The private setter keeps it fixed after construction.
        /// </summary>
        protected VirtualStandbyTargetBase(IEventGenerator eventGenerator)
        {
            EventGenerator = eventGenerator;
        }

        protected IEventGenerator EventGenerator { get; private set; }

        public abstract VirtualStandbyTargetStatusCollection GetVirtualStandbyTargetStatus(IList<AgentExportConfiguration> exportConfigurations);

        public abstract void StartVirtualMachine(VirtualMachineLocation machineLocation);

        public abstract void StopVirtualMachine(VirtualMachineLocation machineLocation);

        public abstract VirtualMachineSwitchCollection GetAgentVirtualStandbyNetworkSwitches(VirtualMachineLocation machineLocation);

        public abstract VirtualMachineNetworkAdapterCollection GetAgentVirtualStandbyNetworkAdapters(VirtualMachineLocation machineLocation);

        public abstract void CreateAgentVirtualStandbyNetworkAdapter(VirtualMachineLocation machineLocation, VirtualMachineSwitch targetSwitch);

        /// <summary>
        /// Throws ArgumentNullException on a null location before logging, because the log line
        /// reads its Name and DisplayExportTypeName.
        /// </summary>
        protected void NotifyVirtualMachineStarting(VirtualMachineLocation machineLocation)
        {
            if (machineLocation == null)
            {
                throw new ArgumentNullException("machineLocation");
            }

            _logger.Info("Starting virtual standby machine '{0}' ({1})", machineLocation.Name, machineLocation.DisplayExportTypeName);
        }

        /// <summary>
        /// Works the same way as NotifyVirtualMachineStarting, with only the log text changed.
        /// </summary>
        protected void NotifyVirtualMachineStopping(VirtualMachineLocation machineLocation)
        {
            if (machineLocation == null)
            {
                throw new ArgumentNullException("machineLocation");
            }

            _logger.Info("Stopping virtual standby machine '{0}' ({1})", machineLocation.Name, machineLocation.DisplayExportTypeName);
        }

        /// <summary>
        /// Has the same null check and log-only behaviour, for a newly added adapter.
        /// </summary>
        protected void NotifyNetworkAdapterCreated(VirtualMachineLocation machineLocation)
        {
            if (machineLocation == null)
            {
                throw new ArgumentNullException("machineLocation");
            }

            _logger.Info("Network adapter created on virtual standby machine '{0}' ({1})", machineLocation.Name, machineLocation.DisplayExportTypeName);
        }
    }
}
