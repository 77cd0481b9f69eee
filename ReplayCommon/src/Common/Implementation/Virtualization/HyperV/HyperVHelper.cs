/*
 * Finds Hyper-V virtual machines on a host by querying Msvm_* WMI classes through the connection's
 * scope, and either matches one to a folder or summarises them all. Both public methods list
 * machines through GetVirtualMachines. For each machine they run further queries keyed by the
 * machine's Name (its GUID): GetConfigurationRoot reads its folder, GetDiskPaths its attached disk
 * files and GetGuestHostName the name its guest reports. The connection's Version picks the v1 or
 * v2 class and property names for each query. Unavailable returns an empty result before any query
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// <see cref="IHyperVHelper"/> on the Msvm_* classes: machines are the Msvm_ComputerSystem objects
    /// whose Caption is "Virtual Machine" (the host itself is one too, with another caption); their
    /// folders come from their realized settings (ConfigurationDataRoot in v2, ExternalDataRoot in v1).
    /// </summary>
    public class HyperVHelper : IHyperVHelper
    {
        /// <summary>
        /// EnabledState value compared for IsPoweredOn. Any other state counts as off, and so does
        /// a null EnabledState, which is read as 0.
        /// </summary>
        private const ushort EnabledStateEnabled = 2;

        public ManagementObject FindExistingVirtualMachine(IHyperVWmiConnection connection, string virtualDisksLocation)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            // With an empty location or no reachable namespace there is nothing to match, so null
            // is returned without querying.
            if (string.IsNullOrEmpty(virtualDisksLocation) || connection.Version == HyperVVersion.Unavailable)
            {
                return null;
            }

            // Trailing backslashes are dropped so that D:\VMs\ and D:\VMs compare equal. The
            // separator is added back explicitly in the prefix tests below.
            var location = virtualDisksLocation.TrimEnd('\\');
            foreach (var machine in GetVirtualMachines(connection))
            {
                var root = GetConfigurationRoot(connection, machine);
                // A machine matches when its configuration folder is the location itself or lies
                // inside it. Appending the separator keeps D:\VMs2 from matching a location of
                // D:\VMs. Example: location D:\VMs and root D:\VMs\App match through the second
                // test.
                if (!string.IsNullOrEmpty(root) &&
                    (string.Equals(root.TrimEnd('\\'), location, StringComparison.OrdinalIgnoreCase) ||
                     root.StartsWith(location + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    return machine;
                }

                // Failing that, a machine also matches when any of its disk files sit under the
                // location, so a machine configured elsewhere is still found by its disks. The
                // first match in query order wins.
                if (GetDiskPaths(connection, machine).Any(p => p.StartsWith(location + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    return machine;
                }
            }

            return null;
        }

        public IEnumerable<HyperVVirtualMachineSummary> GetVirtualMachinesSummaries(IHyperVWmiConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            if (connection.Version == HyperVVersion.Unavailable)
            {
                return Enumerable.Empty<HyperVVirtualMachineSummary>();
            }

            var result = new List<HyperVVirtualMachineSummary>();
            foreach (var machine in GetVirtualMachines(connection))
            {
                Guid id;
                // Machines whose Name isn't a GUID are skipped, so the summaries can hold fewer
                // entries than the query returned.
                if (!Guid.TryParse(Convert.ToString(machine["Name"], CultureInfo.InvariantCulture), out id))
                {
                    continue;
                }

                // Id and VirtualMachineId both take the same GUID, and OwnerNode is the host the
                // connection was made to. Each summary costs two more queries per machine: one for
                // the configuration root and one for the key-value exchange.
                result.Add(new HyperVVirtualMachineSummary
                {
                    Id = id,
                    VirtualMachineId = id,
                    Name = Convert.ToString(machine["ElementName"], CultureInfo.InvariantCulture),
                    OwnerNode = connection.HostName,
                    FullPath = GetConfigurationRoot(connection, machine),
                    ResourceType = VirtualMachineResourceType.HyperVVirtualMachine,
                    IsPoweredOn = Convert.ToUInt16(machine["EnabledState"] ?? 0, CultureInfo.InvariantCulture) == EnabledStateEnabled,
                    HostName = GetGuestHostName(connection, machine)
                });
            }

            return result;
        }

        private static IEnumerable<ManagementObject> GetVirtualMachines(IHyperVWmiConnection connection)
        {
            // Passing true makes a failed query throw WmiException instead of looking like a host
            // without machines.
            return connection.Wmi.ExecuteQuery("SELECT * FROM Msvm_ComputerSystem WHERE Caption = 'Virtual Machine'", true);
        }

        private static string GetConfigurationRoot(IHyperVWmiConnection connection, ManagementObject machine)
        {
            var id = Convert.ToString(machine["Name"], CultureInfo.InvariantCulture);
            // Version1 keeps the folder in Msvm_VirtualSystemGlobalSettingData.ExternalDataRoot,
            // keyed by SystemName. Every other version reads the Realized
            // Msvm_VirtualSystemSettingData instance, so only the machine's current settings are
            // read. These queries pass false, so a failing query gives null instead of throwing.
            if (connection.Version == HyperVVersion.Version1)
            {
                var global = connection.Wmi.ExecuteQuery(
                    string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_VirtualSystemGlobalSettingData WHERE SystemName = '{0}'", id), false).FirstOrDefault();
                return global == null ? null : Convert.ToString(global["ExternalDataRoot"], CultureInfo.InvariantCulture);
            }

            var settings = connection.Wmi.ExecuteQuery(
                string.Format(CultureInfo.InvariantCulture,
                    "SELECT * FROM Msvm_VirtualSystemSettingData WHERE VirtualSystemIdentifier = '{0}' AND VirtualSystemType = 'Microsoft:Hyper-V:System:Realized'", id), false).FirstOrDefault();
            return settings == null ? null : Convert.ToString(settings["ConfigurationDataRoot"], CultureInfo.InvariantCulture);
        }

        private static IEnumerable<string> GetDiskPaths(IHyperVWmiConnection connection, ManagementObject machine)
        {
            var id = Convert.ToString(machine["Name"], CultureInfo.InvariantCulture);
            // Every virtual hard disk setting on the host is fetched and then filtered in memory.
            // A setting belongs to the machine when its InstanceID contains the machine's GUID.
            // The path array is Connection in v1 and HostResource otherwise, and a missing array
            // contributes nothing.
            var query = connection.Version == HyperVVersion.Version1
                ? "SELECT * FROM Msvm_ResourceAllocationSettingData WHERE ResourceSubType = 'Microsoft Virtual Hard Disk'"
                : "SELECT * FROM Msvm_StorageAllocationSettingData WHERE ResourceSubType = 'Microsoft:Hyper-V:Virtual Hard Disk'";

            return connection.Wmi.ExecuteQuery(query, false)
                .Where(s => Convert.ToString(s["InstanceID"], CultureInfo.InvariantCulture).IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)
                .SelectMany(s => (s[connection.Version == HyperVVersion.Version1 ? "Connection" : "HostResource"] as string[]) ?? new string[0])
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        private static string GetGuestHostName(IHyperVWmiConnection connection, ManagementObject machine)
        {
            // An item that isn't well-formed XML ends the search for that machine and gives null,
            // instead of failing the whole summary list.
            try
            {
                var id = Convert.ToString(machine["Name"], CultureInfo.InvariantCulture);
                var kvp = connection.Wmi.ExecuteQuery(
                    string.Format(CultureInfo.InvariantCulture, "SELECT * FROM Msvm_KvpExchangeComponent WHERE SystemName = '{0}'", id), false).FirstOrDefault();
                // A missing component or a missing item array gives null, the same as finding no
                // name.
                var items = kvp == null ? null : kvp["GuestIntrinsicExchangeItems"] as string[];
                if (items == null)
                {
                    return null;
                }

                foreach (var item in items)
                {
                    // Each item is an embedded Msvm_KvpExchangeDataItem instance in XML.
                    var document = new System.Xml.XmlDocument();
                    document.LoadXml(item);
                    var name = document.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Name']/VALUE");
                    var data = document.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='Data']/VALUE");
                    // Only an item named FullyQualifiedDomainName is used, and the Data of the
                    // first such item is returned.
                    if (name != null && data != null && name.InnerText == "FullyQualifiedDomainName")
                    {
                        return data.InnerText;
                    }
                }
            }
            catch (System.Xml.XmlException)
            {
            }

            return null;
        }
    }
}
