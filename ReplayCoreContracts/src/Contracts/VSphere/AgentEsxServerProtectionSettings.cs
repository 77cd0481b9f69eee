using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// Protection settings of an ESXi server or vCenter agent.
    /// </summary>
    [DataContract(Name = "agentEsxServerProtectionSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentEsxServerProtectionSettings
    {
        public AgentEsxServerProtectionSettings()
        {
            AutoProtectedObjects = new List<EsxAutoProtectedObject>();
        }

        [DataMember]
        public bool IsVirtualCenter { get; set; }

        /// <summary>
        /// Address of the vCenter that manages the host, as the host reports it.
        /// </summary>
        [DataMember]
        public string ManagementServerAddress { get; set; }

        /// <summary>
        /// How many streams a transfer of one of the server's virtual machines may use.
        /// </summary>
        [DataMember]
        public uint MaxConcurrentStreams { get; set; }

        /// <summary>
        /// Inventory objects whose new virtual machines are protected automatically.
        /// </summary>
        [DataMember]
        public List<EsxAutoProtectedObject> AutoProtectedObjects { get; set; }

        /// <summary>
        /// The pause that automatically protected virtual machines get; null or of type None for none.
        /// </summary>
        [DataMember]
        public ProtectionPauseConfiguration AutoProtectedPauseConfiguration { get; set; }

        /// <summary>
        /// The transfer schedule that the virtual machines protected automatically get; null keeps the server's own protection groups.
        /// </summary>
        [DataMember]
        public Replay.Core.Contracts.Transfer.TransferSchedule.TransferScheduleConfiguration AutoProtectedTransferScheduleConfiguration { get; set; }

        /// <summary>
        /// Adds the virtual machine's uuid to the ignored virtual machines of every auto-protected object, so that
        /// auto-protection does not protect it again.
        /// </summary>
        /// <returns>True if any object's list changed.</returns>
        public bool TryAddIgnoredVirtualMachine(string virtualMachineUuid)
        {
            if (string.IsNullOrEmpty(virtualMachineUuid) || AutoProtectedObjects == null)
            {
                return false;
            }

            var changed = false;
            foreach (var autoProtectedObject in AutoProtectedObjects)
            {
                if (autoProtectedObject.IgnoredVirtualMachines == null)
                {
                    autoProtectedObject.IgnoredVirtualMachines = new List<string>();
                }

                if (!autoProtectedObject.IgnoredVirtualMachines.Contains(virtualMachineUuid, StringComparer.OrdinalIgnoreCase))
                {
                    autoProtectedObject.IgnoredVirtualMachines.Add(virtualMachineUuid);
                    changed = true;
                }
            }

            return changed;
        }
    }
}
