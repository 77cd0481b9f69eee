namespace Replay.Core.Implementation.VSphere
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Common.Contracts.Virtualization.VSphereApi;
    using Common.Implementation.Virtualization.VSphereApi;

    /// <summary>
    /// VSphere extensions class
    /// </summary>
    internal static class VSphereExtensions
    {
        /// <summary>
        /// Esx virtual machine agent configuration field, which contains agent id
        /// </summary>
        public const string EsxVirtualMachineAgentIdName = "ddprr-apprecovery-agent-id";

        /// <summary>
        /// Esx virtual machine agent configuration field, which contains core id
        /// </summary>
        public const string EsxVirtualMachineCoreIdName = "ddprr-apprecovery-core-id";

        /// <summary>
        /// Esx virtual machine agent configuration field, which contains lock state
        /// </summary>
        public const string EsxVirtualMachineIsLocked = "ddprr-apprecovery-is-locked";
        
        /// <summary>
        /// Esx virtual machine agent configuration field, which contains virtual machine epoch
        /// </summary>
        public const string EsxVirtualMachineEpoch = "ddprr-apprecovery-epoch";

        /// <summary>
        /// Use inner metadata cache on the virtual machine object
        /// </summary>
        /// <remarks>
        /// This method is not thread safe:
        /// caller should gurantie that in one time thread works with one virtual machine.
        /// </remarks>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Agent id
        /// </returns>
        public static Guid GetCachedAgentId(this IEsxVirtualMachine vm)
        {
            var agentId = Guid.Empty;
            // Reads only the in-memory ExtraConfiguration; a key check comes first so a missing
            // field falls through to the read-through load instead of throwing.
            if (vm.ExtraConfiguration.ContainsKey(EsxVirtualMachineAgentIdName))
            {
                agentId = ParseId(vm.ExtraConfiguration[EsxVirtualMachineAgentIdName]);
            }

            // An empty or unparsable cached value is treated the same as a missing key, so a
            // stored Guid.Empty always triggers a read-through load rather than being returned as
            // a valid id.
            return agentId != Guid.Empty ? agentId : vm.GetAgentId();
        }

        /// <summary>
        /// Read-through vm extra configuration method
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Agent id; <see cref="Guid.Empty"/> if failed
        /// </returns>
        public static Guid GetAgentId(this IEsxVirtualMachine vm)
        {
            // Unlike GetCachedAgentId, this always loads the field through the virtual machine
            // rather than reading its ExtraConfiguration dictionary.
            var agentIdField = vm.LoadExtraConfigurationField(EsxVirtualMachineAgentIdName);
            return ParseId(agentIdField);
        }

        /// <summary>
        /// Save agent id
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <param name="agentId">
        /// Agent id
        /// </param>
        public static void SetAgentId(this IEsxVirtualMachine vm, Guid agentId)
        {
            // Guid.ToString uses the default "D" format, which ParseId reads back through
            // Guid.TryParse.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                                            {
                                                                { EsxVirtualMachineAgentIdName, agentId.ToString() }
                                                            });
        }

        /// <summary>
        /// Find virtual machine objects
        /// </summary>
        /// <param name="esxServer">
        /// Esx server
        /// </param>
        /// <param name="uris">
        /// File uris
        /// </param>
        /// <returns>
        /// Virtual machines
        /// </returns>
        public static IEnumerable<IEsxVirtualMachine> FindVirtualMachines(
            this IEsxServerInternal esxServer,
            IEnumerable<Uri> uris)
        {
            // Results keep the order of the input uris and silently drop uris that match no
            // machine; a uri matched by several machines yields only the first, and each uri scans
            // the full machine list.
            return
                uris.Select(uri => new { Uri = uri, Vm = esxServer.VirtualMachines.FirstOrDefault(o => o.GetShortSummary().Location.Uri == uri) })
                    .Where(a => a.Vm != null)
                    .Select(a => a.Vm);
        }

        /// <summary>
        /// Read-through vm extra configuration method
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Core id; <see cref="Guid.Empty"/> if failed
        /// </returns>
        public static Guid GetCoreId(this IEsxVirtualMachine vm)
        {
            // Despite the variable name, this loads the core id field.
            var agentIdField = vm.LoadExtraConfigurationField(EsxVirtualMachineCoreIdName);
            return ParseId(agentIdField);
        }

        /// <summary>
        /// Save core id
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <param name="coreId">
        /// Core id
        /// </param>
        public static void SetCoreId(this IEsxVirtualMachine vm, Guid coreId)
        {
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                                        {
                                                            { EsxVirtualMachineCoreIdName, coreId.ToString() }
                                                        });
        }

        /// <summary>
        /// Save core id and agent id
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <param name="coreId">
        /// Core id
        /// </param>
        /// <param name="agentId">
        /// Agent Id
        /// </param>
        public static void SetCoreIdAndAgentId(this IEsxVirtualMachine vm, Guid coreId, Guid agentId)
        {
            // Both ids go in one save call, unlike calling SetCoreId and SetAgentId one after the
            // other.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
            {
                { EsxVirtualMachineCoreIdName, coreId.ToString() },
                { EsxVirtualMachineAgentIdName, agentId.ToString() }
            });
        }


        /// <summary>
        /// Read-through vm extra configuration method
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Epoch; 0 if failed
        /// </returns>
        public static uint GetEpoch(this IEsxVirtualMachine vm)
        {
            var epochField = vm.LoadExtraConfigurationField(EsxVirtualMachineEpoch);
            uint epoch;
            // A missing, non-numeric, negative or larger than uint.MaxValue value reads as 0, so
            // callers cannot tell a stored 0 from an unreadable one.
            if (epochField != null && uint.TryParse(epochField.ToString(), out epoch))
            {
                return epoch;
            }

            return 0;
        }

        /// <summary>
        /// Save epoch
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <param name="value">
        /// Epoch
        /// </param>
        public static void SetEpoch(this IEsxVirtualMachine vm, uint value)
        {
            // The invariant culture keeps the stored digits readable by uint.TryParse in GetEpoch
            // whatever the server's culture is.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                                        {
                                                            {
                                                                EsxVirtualMachineEpoch,
                                                                value.ToString(
                                                                    provider: CultureInfo.InvariantCulture)
                                                            }
                                                        });
        }

        /// <summary>
        /// Check virtual machine to be invisible to the user in UI
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Virtual machine is invisible
        /// </returns>
        public static bool IsInvisibleVirtualMachine(this IEsxVirtualMachine vm)
        {
            // Host connection state is only checked when a host system is present; without one,
            // only the name and orphan checks decide visibility.
            if (vm.HostSystem != null)
            {
                // A machine named "unknown" in any letter case, on a host that is not responding
                // or disconnected, or orphaned, is hidden.
                return string.Equals(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase)
                       || vm.HostSystem.ConnectionState == EsxHostSystemConnectionState.NotResponding
                       || vm.HostSystem.ConnectionState == EsxHostSystemConnectionState.Disconnected
                       || vm.IsOrphaned;
            }

            return string.Equals(vm.Name, "unknown", StringComparison.OrdinalIgnoreCase) || vm.IsOrphaned;
        }

        /// <summary>
        /// Read-through vm extra configuration method
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <returns>
        /// Agent in locked state; false if failed
        /// </returns>
        public static bool IsLocked(this IEsxVirtualMachine vm)
        {
            var isLockedField = vm.LoadExtraConfigurationField(EsxVirtualMachineIsLocked);
            bool isLocked;
            // Only a stored value parsing as "True" in any letter case locks the machine; a
            // missing field, "False", or any other text reads as unlocked.
            return (isLockedField != null && bool.TryParse(isLockedField.ToString(), out isLocked)) && isLocked;
        }

        /// <summary>
        /// Save info that agent is in the locked state
        /// </summary>
        /// <param name="vm">
        /// Virtual machine
        /// </param>
        /// <param name="state">
        /// Agent is locked
        /// </param>
        public static void SetIsLocked(this IEsxVirtualMachine vm, bool state)
        {
            // Boolean.ToString writes "True" or "False", which bool.TryParse in IsLocked reads
            // back.
            vm.SaveExtraConfigurationFields(new Dictionary<string, object>
                                                            {
                                                                { EsxVirtualMachineIsLocked, state.ToString() }
                                                            });
        }

        /// <summary>
        /// Parse Guid
        /// </summary>
        /// <param name="value">
        /// Guid in string from
        /// </param>
        /// <returns>
        /// Parsed Guid; Guid.Empty if failed
        /// </returns>
        private static Guid ParseId(object value)
        {
            Guid tmpGuid;
            // The cast to string throws InvalidCastException if the loaded field is a non-string
            // object; only null and unparsable strings fall back to Guid.Empty.
            if (value != null && Guid.TryParse((string)value, out tmpGuid))
            {
                return tmpGuid;
            }

            return Guid.Empty;
        }
    }
}
