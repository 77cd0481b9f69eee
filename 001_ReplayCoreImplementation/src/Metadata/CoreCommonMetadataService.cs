/*
 * Reads the Core's own network adapters, processor count and physical memory into CommonMetadata,
 * and turns an agent's metadata into per-volume application components and volume groups. SQL
 * Server and Exchange databases are tied to volumes by the volume GUID names that the metadata
 * records for their files, and Oracle databases by matching file paths against each volume's mount
 * points. GetDatabaseVolumeSets yields one volume set per database, and GetVolumeGroupsFromVolumes
 * merges the volumes of each set with a union-find over GUID names compared without regard to
 * case. The class holds no instance state, only a static logger, so its methods can be called in
 * any order.
 */
namespace Replay.Core.Implementation.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Replay.Common.Contracts.ApplicationId;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Network;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Metadata.VolumeGroups;
    using Replay.Core.Contracts.RecoveryPoints.Components.Exchange;
    using Replay.Core.Contracts.RecoveryPoints.Components.Oracle;
    using Replay.Core.Contracts.RecoveryPoints.Components.Sql;
    using Replay.Logging;

    /// <summary>
    /// The metadata of the machine the Core runs on (network adapters, addresses, processors and
    /// memory), and the application components (SQL Server, Exchange, Oracle databases) that a
    /// machine's metadata places on each of its volumes, with the volume groups they make: volumes
    /// that hold files of one database belong together.
    /// </summary>
    public class CoreCommonMetadataService : ICommonMetadataService
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Fills the given object in place and returns nothing; the adapters are read first because
        /// the address list is derived from them.
        /// </summary>
        public void GetCommonMetadata(CommonMetadata metadata, bool retrieveAgentDescriptorSummary = false)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            metadata.NetworkAdapters = GetNetworkAdapters();
            // Only adapters reported as Connected contribute addresses, and the strings are
            // deduplicated with default case-sensitive equality, so an address seen on two
            // connected adapters appears once and addresses of disconnected adapters are left out.
            metadata.IPAddresses = new IPAddressesCollection(metadata.NetworkAdapters
                .Where(adapter => adapter.Status == NetworkConnectionStatus.Connected)
                .SelectMany(adapter => adapter.IPAddresses)
                .Distinct()
                .Select(address => new IPAddress { Address = address }));
            metadata.Processors = GetProcessors();
            metadata.PhysicalMemory = GetPhysicalMemory();
        }

        /// <summary>
        /// Null metadata or a null volume list gives an empty list rather than null.
        /// </summary>
        public IEnumerable<VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata agentMetadata)
        {
            if (agentMetadata == null || agentMetadata.Volumes == null)
            {
                return new List<VolumeComponents>();
            }

            return GetVolumeComponentsFromVolumes(agentMetadata, agentMetadata.Volumes);
        }

        /// <summary>
        /// One entry per volume; a component kind is set only when the volume holds files of it.
        /// </summary>
        public IEnumerable<VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata agentMetadata, IEnumerable<Volume> volumes)
        {
            var result = new List<VolumeComponents>();
            if (volumes == null)
            {
                return result;
            }

            // Null volumes and volumes without a name are skipped, so the result can be shorter
            // than the input.
            foreach (var volume in volumes.Where(v => v != null && v.Name != null))
            {
                // The SQL Server and Exchange parts are always set to new objects, never null,
                // even when the volume holds nothing of either.
                var components = new VolumeComponents
                {
                    VolumeName = volume.Name,
                    SqlServerComponents = GetSqlServerComponents(agentMetadata, volume.Name),
                    ExchangeComponents = GetExchangeComponents(agentMetadata, volume.Name)
                };

                // Fills OracleComponents of the object just built in place, so the return value is
                // not needed here.
                GetOracleServerComponentsForVolume(agentMetadata, volume.Name, components);
                result.Add(components);
            }

            return result;
        }

        /// <summary>
        /// With grouping enabled, volumes that hold files of the same database (SQL Server, Exchange
        /// mail store or Oracle) form one group; every other volume is a group of its own. Without
        /// grouping, each volume is its own group. Groups keep the order of the volumes.
        /// </summary>
        public VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata agentMetadata, IEnumerable<Volume> volumes, IEnumerable<VolumeComponents> volumeComponents, bool isVolumeGroupingEnabled)
        {
            // Null volumes and volumes without a name are dropped before grouping.
            var volumeList = (volumes ?? Enumerable.Empty<Volume>()).Where(v => v != null && v.Name != null).ToList();
            // Each volume starts as its own parent, keyed by GUID name without regard to case; two
            // volumes whose GUID names differ only in case, or a null GUID name, make ToDictionary
            // throw.
            var groupOfVolume = volumeList.ToDictionary(v => v.Name.GuidName, v => v.Name.GuidName, StringComparer.OrdinalIgnoreCase);

            if (isVolumeGroupingEnabled)
            {
                foreach (var databaseVolumes in GetDatabaseVolumeSets(agentMetadata))
                {
                    // Volumes of a database that are not in this list are ignored: a database
                    // spanning A, B and X, with only A and B passed in, joins just A and B.
                    var present = databaseVolumes.Where(groupOfVolume.ContainsKey).ToList();
                    // Every present volume is joined onto the first one: the set [A, B, C] gives
                    // Join(A, B) and then Join(A, C), leaving B and C under A; a set with one
                    // volume or none joins nothing.
                    for (int i = 1; i < present.Count; i++)
                    {
                        Join(groupOfVolume, present[0], present[i]);
                    }
                }
            }

            var result = new VolumeGroupsCollection();
            var groups = new Dictionary<string, VolumeGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var volume in volumeList)
            {
                // Volumes sharing a root land in one group, and a group is created when its first
                // volume is met, so groups follow the order of their first volumes: with volumes
                // C, A, B and A joined to C, the groups are {C, A} and then {B}.
                var root = Find(groupOfVolume, volume.Name.GuidName);
                VolumeGroup group;
                if (!groups.TryGetValue(root, out group))
                {
                    group = new VolumeGroup();
                    groups.Add(root, group);
                    result.Add(group);
                }

                group.Volumes.Add(volume);
            }

            foreach (var group in result)
            {
                // Names are set after the loop, when each group already holds all of its volumes.
                group.Name = group.ToString();
            }

            return result;
        }

        public VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata agentMetadata, IEnumerable<VolumeComponents> volumeComponents)
        {
            // Always groups, across every volume of the agent; null metadata passes null volumes
            // and so yields an empty collection.
            return GetVolumeGroupsFromVolumes(agentMetadata, agentMetadata == null ? null : agentMetadata.Volumes, volumeComponents, true);
        }

        /// <summary>
        /// Sets the Oracle databases with a data, log or control file on the volume (by the volume's
        /// mount points) into the given components, and returns them.
        /// </summary>
        public VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata agentMetadata, VolumeName volumeName, VolumeComponents volumeComponents)
        {
            // A null components object is replaced by a new one for the volume; otherwise the
            // given object is changed and returned.
            var components = volumeComponents ?? new VolumeComponents { VolumeName = volumeName };
            var oracleComponents = new Replay.Common.Contracts.Metadata.VolumeGroups.OracleComponents();
            var mountPoints = GetMountPoints(agentMetadata, volumeName);

            // Without mount points no path can match, so the loops are skipped and the volume gets
            // an empty Oracle component list.
            if (agentMetadata != null && agentMetadata.OracleMetadata != null && agentMetadata.OracleMetadata.Homes != null && mountPoints.Any())
            {
                foreach (var home in agentMetadata.OracleMetadata.Homes.Where(h => h != null && h.Instances != null))
                {
                    foreach (var instance in home.Instances.Where(i => i != null && i.Database != null))
                    {
                        var database = instance.Database;
                        var paths = OracleFilePaths(database);
                        // A single data, log or control file on the volume is enough to list the
                        // instance here.
                        if (paths.Any(path => IsOnVolume(path, mountPoints)))
                        {
                            oracleComponents.Instances.Add(new Replay.Common.Contracts.Metadata.VolumeGroups.OracleInstanceComponent
                            {
                                Name = instance.Name,
                                OracleHomePath = home.Path,
                                Database = new Replay.Common.Contracts.Metadata.VolumeGroups.OracleDatabaseComponent
                                {
                                    DatabaseId = database.DatabaseId,
                                    DatabaseName = database.DatabaseName,
                                    IsInBackupMode = database.IsInBackupMode
                                }
                            });
                        }
                    }
                }
            }

            // OracleComponents is replaced on every call, so any Oracle entries already on the
            // object are dropped.
            components.OracleComponents = oracleComponents;
            return components;
        }

        private static SqlServerComponents GetSqlServerComponents(AgentMetadata agentMetadata, VolumeName volumeName)
        {
            var result = new SqlServerComponents();
            if (agentMetadata == null || agentMetadata.SqlMetadata == null || agentMetadata.SqlMetadata.Instances == null)
            {
                return result;
            }

            foreach (var instance in agentMetadata.SqlMetadata.Instances.Where(i => i != null))
            {
                var databases = (instance.Databases ?? new List<Replay.Common.Contracts.Metadata.Sql.Database>())
                    .Where(db => db != null && SqlDatabaseVolumes(db).Contains(volumeName.GuidName, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                // An instance is listed only when at least one of its databases has a data or log
                // file on this volume, and then it carries only those databases.
                if (!databases.Any())
                {
                    continue;
                }

                var component = new Replay.Core.Contracts.RecoveryPoints.Components.Sql.Instance { VersionNumber = instance.VersionNumber };
                // The remaining instance properties are copied by reflection through the
                // InstanceBase view of both objects.
                CopyBaseProperties<Replay.Common.Contracts.Metadata.Sql.Base.InstanceBase>(instance, component);
                foreach (var database in databases)
                {
                    var databaseComponent = new Replay.Core.Contracts.RecoveryPoints.Components.Sql.Database();
                    CopyBaseProperties<Replay.Common.Contracts.Metadata.Sql.Base.DatabaseBase>(database, databaseComponent);
                    component.Databases.Add(databaseComponent);
                }

                result.Instances.Add(component);
            }

            return result;
        }

        private static ExchangeComponents GetExchangeComponents(AgentMetadata agentMetadata, VolumeName volumeName)
        {
            var result = new ExchangeComponents();
            var server = agentMetadata == null || agentMetadata.ExchangeMetadata == null ? null : agentMetadata.ExchangeMetadata.ExchangeServer;
            if (server == null)
            {
                return result;
            }

            // The server's shared properties are copied whenever a server exists, so the result
            // carries them even for a volume with no mail store on it.
            CopyBaseProperties<Replay.Common.Contracts.Metadata.Exchange.ExchangeServerBase>(server, result);
            foreach (var mailStore in (server.MailStores ?? new List<Replay.Common.Contracts.Metadata.Exchange.MailStore>()).Where(ms => ms != null))
            {
                // A mail store counts when its database, log or system volume is this volume.
                if (MailStoreVolumes(mailStore).Contains(volumeName.GuidName, StringComparer.OrdinalIgnoreCase))
                {
                    var component = new Replay.Core.Contracts.RecoveryPoints.Components.Exchange.MailStore();
                    CopyBaseProperties<Replay.Common.Contracts.Metadata.Exchange.MailStoreBase>(mailStore, component);
                    result.MailStores.Add(component);
                }
            }

            return result;
        }

        /// <summary>
        /// The sets of volumes (GUID names) that hold files of one database each.
        /// </summary>
        private static IEnumerable<List<string>> GetDatabaseVolumeSets(AgentMetadata agentMetadata)
        {
            // Runs lazily: nothing is read until the caller enumerates, and null metadata yields
            // no sets.
            if (agentMetadata == null)
            {
                yield break;
            }

            if (agentMetadata.SqlMetadata != null && agentMetadata.SqlMetadata.Instances != null)
            {
                foreach (var database in agentMetadata.SqlMetadata.Instances.Where(i => i != null && i.Databases != null).SelectMany(i => i.Databases).Where(db => db != null))
                {
                    // One set per SQL database, made from the volumes of its data and log files.
                    yield return SqlDatabaseVolumes(database).ToList();
                }
            }

            var server = agentMetadata.ExchangeMetadata == null ? null : agentMetadata.ExchangeMetadata.ExchangeServer;
            if (server != null && server.MailStores != null)
            {
                foreach (var mailStore in server.MailStores.Where(ms => ms != null))
                {
                    // One set per mail store, made from its database, log and system volumes.
                    yield return MailStoreVolumes(mailStore).ToList();
                }
            }

            // Oracle sets need the agent's volume list, because files are placed on volumes by
            // mount point rather than by a recorded GUID name.
            if (agentMetadata.OracleMetadata != null && agentMetadata.OracleMetadata.Homes != null && agentMetadata.Volumes != null)
            {
                foreach (var database in agentMetadata.OracleMetadata.Homes.Where(h => h != null && h.Instances != null)
                             .SelectMany(h => h.Instances).Where(i => i != null && i.Database != null).Select(i => i.Database))
                {
                    var paths = OracleFilePaths(database);
                    // Every agent volume is tested against the database's file paths, not only the
                    // volumes later being grouped; GetVolumeGroupsFromVolumes keeps only the ones
                    // it was given.
                    yield return agentMetadata.Volumes
                        .Where(v => v != null && v.Name != null && paths.Any(path => IsOnVolume(path, v.MountPoints ?? new List<string>())))
                        .Select(v => v.Name.GuidName)
                        .ToList();
                }
            }
        }

        private static IEnumerable<string> SqlDatabaseVolumes(Replay.Common.Contracts.Metadata.Sql.Base.DatabaseBase database)
        {
            var dataVolumes = (database.FileGroups ?? new List<Replay.Common.Contracts.Metadata.Sql.FileGroup>())
                .Where(fg => fg != null && fg.DataFiles != null)
                .SelectMany(fg => fg.DataFiles)
                .Where(f => f != null && f.PathVolume != null)
                .Select(f => f.PathVolume.GuidName);
            var logVolumes = (database.LogFiles ?? new List<Replay.Common.Contracts.Metadata.Sql.LogFile>())
                .Where(f => f != null && f.PathVolume != null)
                .Select(f => f.PathVolume.GuidName);
            // Data files across all file groups plus log files, with null names dropped and
            // duplicates merged ignoring case, so data on volume A and logs on volumes a and B
            // give {A, B}.
            return dataVolumes.Concat(logVolumes).Where(g => g != null).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> MailStoreVolumes(Replay.Common.Contracts.Metadata.Exchange.MailStoreBase mailStore)
        {
            // At most three volumes; a store whose database and logs share one volume gives that
            // volume once.
            return new[] { mailStore.ExchangeDatabaseVolume, mailStore.LogVolume, mailStore.SystemVolume }
                .Where(v => v != null && v.GuidName != null)
                .Select(v => v.GuidName)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static List<string> OracleFilePaths(Replay.Common.Contracts.Metadata.Oracle.OracleDatabase database)
        {
            var paths = new List<string>();
            if (database.DataFiles != null)
            {
                paths.AddRange(database.DataFiles.Where(f => f != null).Select(f => f.Path));
            }

            if (database.LogFiles != null)
            {
                paths.AddRange(database.LogFiles.Where(f => f != null).Select(f => f.Path));
            }

            if (database.ControlFiles != null)
            {
                paths.AddRange(database.ControlFiles.Where(f => f != null).Select(f => f.Path));
            }

            // Data, log and control file paths in that order, with null or empty paths removed, so
            // a database with no known paths matches no volume.
            return paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
        }

        private static List<string> GetMountPoints(AgentMetadata agentMetadata, VolumeName volumeName)
        {
            if (agentMetadata == null || agentMetadata.Volumes == null || volumeName == null)
            {
                return new List<string>();
            }

            // Matches the volume by GUID name ignoring case and takes the first match; an unknown
            // or null volume name gives an empty list, and otherwise the volume's own list is
            // returned, not a copy.
            var volume = agentMetadata.Volumes.FirstOrDefault(v => v != null && v.Name != null && string.Equals(v.Name.GuidName, volumeName.GuidName, StringComparison.OrdinalIgnoreCase));
            return volume == null || volume.MountPoints == null ? new List<string>() : volume.MountPoints;
        }

        /// <summary>
        /// A path lies on a volume when it starts with one of the volume's mount points (ignoring case);
        /// the longest mount point wins, which the caller's volume set takes care of.
        /// </summary>
        private static bool IsOnVolume(string path, IEnumerable<string> mountPoints)
        {
            // A mount point without a trailing separator gets a backslash added before the
            // case-insensitive prefix test, so "C:\Mount" matches "C:\Mount\db.ora" but not
            // "C:\Mounted\db.ora"; a path equal to the mount point also matches, and empty mount
            // points are ignored.
            return mountPoints.Where(mp => !string.IsNullOrEmpty(mp))
                .Any(mp => path.StartsWith(mp.EndsWith("\\", StringComparison.Ordinal) || mp.EndsWith("/", StringComparison.Ordinal) ? mp : mp + "\\", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(path, mp, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Follows parent links until a key is its own parent; the key must be in the map or the
        /// indexer throws KeyNotFoundException, and since no path is shortened each call walks the
        /// whole chain.
        /// </summary>
        private static string Find(IDictionary<string, string> parents, string key)
        {
            while (!string.Equals(parents[key], key, StringComparison.OrdinalIgnoreCase))
            {
                key = parents[key];
            }

            return key;
        }

        /// <summary>
        /// Hangs the second root under the first, so the first argument's root stays the root of
        /// the merged group; volumes already in one group are left alone.
        /// </summary>
        private static void Join(IDictionary<string, string> parents, string first, string second)
        {
            var firstRoot = Find(parents, first);
            var secondRoot = Find(parents, second);
            if (!string.Equals(firstRoot, secondRoot, StringComparison.OrdinalIgnoreCase))
            {
                parents[secondRoot] = firstRoot;
            }
        }

        /// <summary>
        /// Copies the public properties declared by TBase (and its bases) from a metadata object to a
        /// component object that derives from the same base.
        /// </summary>
        private static void CopyBaseProperties<TBase>(TBase source, TBase target)
        {
            // Copies only public instance properties of TBase, inherited ones included, that have
            // both a getter and a setter and no index parameters; properties that exist only on
            // the derived types are not copied. Values are assigned as they are, so reference-type
            // values end up shared between source and target.
            foreach (var property in typeof(TBase).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                property.SetValue(target, property.GetValue(source, null), null);
            }
        }

        private static NetworkAdapterCollection GetNetworkAdapters()
        {
            var result = new NetworkAdapterCollection();
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Loopback interfaces are left out of the result.
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    // Only IPv4 and IPv6 unicast addresses are kept, as text.
                    var addresses = networkInterface.GetIPProperties().UnicastAddresses
                        .Select(a => a.Address)
                        .Where(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6)
                        .Select(a => a.ToString())
                        .ToList();
                    // Description fills both Description and ProductName; an adapter is Connected
                    // only when its status is Up, enabled unless NotPresent, and physical only for
                    // Ethernet or Wi-Fi types.
                    result.Add(new NetworkAdapter
                    {
                        Name = networkInterface.Name,
                        Description = networkInterface.Description,
                        ProductName = networkInterface.Description,
                        Status = networkInterface.OperationalStatus == OperationalStatus.Up ? NetworkConnectionStatus.Connected : NetworkConnectionStatus.Disconnected,
                        IsEnabled = networkInterface.OperationalStatus != OperationalStatus.NotPresent,
                        IsPhysical = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                        IPAddresses = addresses
                    });
                }
            }
            catch (NetworkInformationException exception)
            {
                // The exception is logged, and any adapters read before it stay in the result.
                Logger.WarnException(exception, "The network adapters of the Core cannot be read");
            }

            return result;
        }

        private static ProcessorCollection GetProcessors()
        {
            // Environment.ProcessorCount gives logical processors, clamped to the ushort range; 8
            // gives one Processor entry with 8 cores and 8 threads.
            var logicalProcessors = (ushort)Math.Min(Environment.ProcessorCount, ushort.MaxValue);
            return new ProcessorCollection
            {
                new Processor { NumberOfCores = logicalProcessors, NumberOfThreads = logicalProcessors, Description = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") }
            };
        }

        /// <summary>
        /// Total physical memory in bytes: from the Windows memory status, or from /proc/meminfo
        /// elsewhere; 0 when neither can be read.
        /// </summary>
        private static ulong GetPhysicalMemory()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // GlobalMemoryStatusEx needs Length set to the struct size before the call; a
                    // failed call gives 0.
                    var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                    return GlobalMemoryStatusEx(ref status) ? status.TotalPhys : 0;
                }

                const string MemInfo = "/proc/meminfo";
                if (File.Exists(MemInfo))
                {
                    // Takes the first line starting with "MemTotal:"; when the file or the line is
                    // missing the method falls through to 0.
                    var line = File.ReadAllLines(MemInfo).FirstOrDefault(l => l.StartsWith("MemTotal:", StringComparison.Ordinal));
                    if (line != null)
                    {
                        // The value is in kilobytes: "MemTotal:  16318540 kB" trims and splits to
                        // "16318540", which times 1024 gives 16710184960 bytes.
                        var kilobytes = line.Substring("MemTotal:".Length).Trim().Split(' ')[0];
                        return ulong.Parse(kilobytes, CultureInfo.InvariantCulture) * 1024;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is FormatException || exception is UnauthorizedAccessException || exception is EntryPointNotFoundException || exception is DllNotFoundException)
            {
                // Only the listed exception types are logged and turned into 0; any other
                // exception reaches the caller.
                Logger.WarnException(exception, "The physical memory of the Core cannot be read");
            }

            return 0;
        }

        /// <summary>
        /// Called only on Win32NT; a missing library or entry point raises one of the exception
        /// types GetPhysicalMemory catches.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        /// <summary>
        /// Sequential layout mirrors the native MEMORYSTATUSEX field order: two 32-bit fields and
        /// seven 64-bit ones, 4 + 4 + 7 × 8 = 64 bytes, the size written into Length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }
    }
}
