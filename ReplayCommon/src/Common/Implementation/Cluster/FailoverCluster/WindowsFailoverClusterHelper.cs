/*
 * Answers questions about a Windows failover cluster by querying the root\MSCluster WMI namespace
 * of one host with the credentials given at construction. Every query goes through Query. Query
 * opens the scope on first use through GetScope, keeps it for the life of the object, and turns
 * WMI, access and COM errors into WmiException. IsClusterAddress and GetOwnerNodeAddress build on
 * GetNodes, which derives node FQDNs from the cluster's own FQDN. GetOwnerNodeAddress also reaches
 * each node through a separate WMI wrapper. GetSummaryInfo joins physical disk resources with
 * cluster shared volumes and their partitions, and picks the cluster type from the host's OS
 * version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities;

namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    /// <summary>
    /// <see cref="IWindowsFailoverClusterHelper"/> through the root\MSCluster WMI namespace of a host.
    /// A host without that namespace (no failover clustering) is no cluster.
    /// </summary>
    public class WindowsFailoverClusterHelper : IWindowsFailoverClusterHelper
    {
        private const string ClusterNamespace = @"root\MSCluster";
        /// <summary>
        /// Any path that contains this folder, compared without case, is treated as lying on a
        /// cluster shared volume.
        /// </summary>
        private const string ClusterStorageFolder = @"\ClusterStorage\";

        private readonly string _hostName;
        private readonly string _userName;
        private readonly string _password;
        /// <summary>
        /// Null until the first successful connection; a failed connection leaves it null, so the
        /// next call tries again.
        /// </summary>
        private ManagementScope _scope;

        public WindowsFailoverClusterHelper(string hostName, string userName, string password)
        {
            _hostName = hostName;
            _userName = userName;
            _password = password;
        }

        /// <summary>Connects to the cluster namespace; throws <see cref="WmiException"/> when that fails.</summary>
        public void Connect()
        {
            // Opening the scope here makes a wrong host, a missing cluster namespace or bad
            // credentials throw now instead of on the first query.
            GetScope();
        }

        public bool IsCluster()
        {
            try
            {
                // One MSCluster_Cluster row is enough; a host whose namespace can't be opened or
                // queried gives WmiException and so counts as no cluster.
                return Query("SELECT Name FROM MSCluster_Cluster").Any();
            }
            catch (WmiException)
            {
                return false;
            }
        }

        public bool IsClusterAddress(string address)
        {
            // Blank input and hosts that are no cluster answer false before any further query.
            if (string.IsNullOrWhiteSpace(address) || !IsCluster())
            {
                return false;
            }

            var cluster = Query("SELECT * FROM MSCluster_Cluster").FirstOrDefault();
            if (cluster == null)
            {
                return false;
            }

            // GetProperty yields null only when the object has no such property.
            var clusterName = Convert.ToString(cluster["Name"], CultureInfo.InvariantCulture);
            var clusterFqdn = GetProperty(cluster, "Fqdn");
            var value = address.Trim();
            // Because && binds tighter than ||, the IP check guards only the short-name test:
            // "clu1" or "clu1.x.lan" matches a cluster named "clu1" through its first label, while
            // the full name and the FQDN must match exactly.
            if (string.Equals(value, clusterName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, clusterFqdn, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value.Split('.')[0], clusterName, StringComparison.OrdinalIgnoreCase) && !IsIpAddress(value))
            {
                return true;
            }

            // An IP address counts as the cluster's only when no node resolves to it and the
            // cluster's own name does; checking the nodes first keeps a node address from passing
            // as the cluster address.
            if (IsIpAddress(value))
            {
                var nodeAddresses = GetNodes().SelectMany(n => NetworkHelper.GetMachineAddresses(n.FQDN ?? n.Name));
                if (nodeAddresses.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                return NetworkHelper.GetMachineAddresses(clusterFqdn ?? clusterName).Contains(value, StringComparer.OrdinalIgnoreCase);
            }

            return false;
        }

        public ClusterNodesCollection GetNodes()
        {
            // The domain is everything after the first dot of the cluster FQDN: "cl1.ad.lan" gives
            // "ad.lan", so node "n1" becomes "n1.ad.lan"; a node name that already has a dot, or a
            // cluster without a domain, leaves the name as it is.
            var cluster = Query("SELECT * FROM MSCluster_Cluster").FirstOrDefault();
            var clusterFqdn = cluster == null ? null : GetProperty(cluster, "Fqdn");
            var domain = !string.IsNullOrEmpty(clusterFqdn) && clusterFqdn.Contains('.')
                ? clusterFqdn.Substring(clusterFqdn.IndexOf('.') + 1)
                : null;

            var result = new ClusterNodesCollection();
            foreach (var node in Query("SELECT Name, State FROM MSCluster_Node"))
            {
                var name = Convert.ToString(node["Name"], CultureInfo.InvariantCulture);
                // A missing State becomes Unknown; otherwise the integer is cast straight to
                // ClusterNodeState.
                result.Add(new ClusterNode
                {
                    Name = name,
                    FQDN = string.IsNullOrEmpty(domain) || name.Contains('.') ? name : name + "." + domain,
                    State = node["State"] == null ? ClusterNodeState.Unknown : (ClusterNodeState)Convert.ToInt32(node["State"], CultureInfo.InvariantCulture)
                });
            }

            return result;
        }

        public string GetOwnerNodeAddress(string path, IWmiWrapperFactory wmiWrapperFactory)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            // Both branches below use the node list, to map an owner name to an FQDN or to ask
            // each node in turn.
            var nodes = GetNodes();
            if (path.IndexOf(ClusterStorageFolder, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A cluster shared volume is reachable from every node; its owner coordinates it.
                foreach (var volume in Query("SELECT * FROM MSCluster_ClusterSharedVolume"))
                {
                    // The volume's path, without its trailing backslash, must be a prefix of the
                    // requested path; VolumeName is read when the object has that property,
                    // otherwise Name.
                    var volumeName = GetProperty(volume, "VolumeName") ?? GetProperty(volume, "Name");
                    if (!string.IsNullOrEmpty(volumeName) && path.StartsWith(volumeName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    {
                        // The owner comes as a node name and is turned into the FQDN of the node
                        // with that name, or returned unchanged when no node matches.
                        var owner = GetProperty(volume, "OwnerNode");
                        if (!string.IsNullOrEmpty(owner))
                        {
                            var node = nodes.FirstOrDefault(n => string.Equals(n.Name, owner, StringComparison.OrdinalIgnoreCase));
                            return node != null ? node.FQDN : owner;
                        }
                    }
                }

                // When no volume matches or none has an owner, the first node stands in, or the
                // host name when the cluster lists no nodes.
                var first = nodes.FirstOrDefault();
                return first != null ? first.FQDN : _hostName;
            }

            // A disk of a cluster group is online on one node only: the one where its drive exists.
            var drive = System.IO.Path.GetPathRoot(path);
            // The drive root, e.g. "E:\" from "E:\Data\x.vhd", is trimmed to "E:" and looked up on
            // each node in turn; the first node where that logical disk exists wins. Without a
            // root or a factory, no node is asked.
            if (!string.IsNullOrEmpty(drive) && wmiWrapperFactory != null)
            {
                foreach (var node in nodes)
                {
                    try
                    {
                        // Connecting with validation makes an unreachable node throw WmiException
                        // here; that exception is swallowed so the next node is tried.
                        var wmi = wmiWrapperFactory.Create(node.FQDN ?? node.Name, _userName, _password, true);
                        if (wmi.GetLogicalDiskInfo(drive.TrimEnd('\\')) != null)
                        {
                            return node.FQDN ?? node.Name;
                        }
                    }
                    catch (WmiException)
                    {
                    }
                }
            }

            // When no node has the drive, or none was asked, the host this helper talks to is the
            // answer.
            return _hostName;
        }

        public ClusterSummaryInfo GetSummaryInfo()
        {
            var cluster = Query("SELECT * FROM MSCluster_Cluster").FirstOrDefault();
            // Without a cluster object the name stays null, but the disks are still listed.
            var summary = new ClusterSummaryInfo { Name = cluster == null ? null : GetProperty(cluster, "Name") };

            // Holds the names of the cluster shared volumes, without empty names. A physical disk
            // resource whose name is in this set, compared without case, is marked as a shared
            // volume.
            var sharedVolumeResources = new HashSet<string>(
                Query("SELECT * FROM MSCluster_ClusterSharedVolume").Select(volume => GetProperty(volume, "Name")).Where(name => !string.IsNullOrEmpty(name)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var resource in Query("SELECT * FROM MSCluster_Resource WHERE Type = 'Physical Disk'"))
            {
                var name = GetProperty(resource, "Name");
                var disk = new ClusterDiskSummaryInfo
                {
                    Name = name,
                    OwnerNode = GetProperty(resource, "OwnerNode"),
                    IsClusterSharedVolume = sharedVolumeResources.Contains(name),
                };

                // One associators query per disk resource gives its partitions; a single quote in
                // the resource name is escaped with a backslash inside the WQL string literal.
                string associators = string.Format(CultureInfo.InvariantCulture,
                    "ASSOCIATORS OF {{MSCluster_Resource.Name='{0}'}} WHERE AssocClass = MSCluster_ResourceToDiskPartition", name.Replace("'", "\\'"));
                foreach (var partition in Query(associators))
                {
                    // MSCluster_DiskPartition gives its sizes in megabytes.
                    ulong freeSpace = ToBytes(partition, "FreeSpace");
                    // Every path of a partition gets the same two sizes, since the sizes belong to
                    // the partition and not to a path.
                    ulong totalSize = ToBytes(partition, "TotalSize");
                    // The partition's Path comes first, then its mount points; blank entries and
                    // case-insensitive duplicates are dropped, so a mount point equal to the path
                    // adds no second volume.
                    var paths = new List<string> { GetProperty(partition, "Path") };
                    var mountPoints = partition["MountPoints"] as string[];
                    if (mountPoints != null)
                    {
                        paths.AddRange(mountPoints);
                    }

                    foreach (var path in paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        disk.VolumeInfo.Add(new ClusterVolumeSummaryInfo { Path = path, FreeSpace = freeSpace, TotalSize = totalSize });
                    }
                }

                summary.Disks.Add(disk);
            }

            // A cluster with no shared volumes is Standard; otherwise the host's OS version
            // decides between the two CSV kinds.
            if (sharedVolumeResources.Count == 0)
            {
                summary.ClusterType = ClusterType.Standard;
            }
            else
            {
                // Windows Server 2008 R2 (6.1) keeps cluster shared volumes in folders of the system drive.
                var osInfo = new Replay.Common.Implementation.WmiApi.WmiWrapper(_hostName, _userName, _password).GetOSInfo();
                var version = osInfo.WmiVersionInfo == null ? null : osInfo.WmiVersionInfo.Version;
                // A missing version string leads to CSV, not CSV2008R2.
                summary.ClusterType = version != null && version.StartsWith("6.1", StringComparison.Ordinal) ? ClusterType.CSV2008R2 : ClusterType.CSV;
            }

            return summary;
        }

        /// <summary>
        /// Parses the property as an unsigned number of megabytes and multiplies it by 1024 twice:
        /// 500 gives 524,288,000 bytes. A missing, empty or non-numeric value gives 0.
        /// </summary>
        private static ulong ToBytes(ManagementBaseObject managementObject, string megabytesProperty)
        {
            ulong megabytes;
            return ulong.TryParse(GetProperty(managementObject, megabytesProperty), NumberStyles.Integer, CultureInfo.InvariantCulture, out megabytes)
                ? megabytes * 1024UL * 1024UL
                : 0;
        }

        private IEnumerable<ManagementObject> Query(string query)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(GetScope(), new ObjectQuery(query)))
                using (var collection = searcher.Get())
                {
                    // The results are copied into a list before the searcher and the collection
                    // are disposed, so callers can enumerate them later and more than once.
                    return collection.Cast<ManagementObject>().ToList();
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException)
            {
                // The message names the query and the host, and the original exception is kept as
                // the inner one.
                throw new WmiException(string.Format(CultureInfo.InvariantCulture, "WMI query '{0}' on '{1}' failed: {2}", query, _hostName, ex.Message), ex);
            }
        }

        private ManagementScope GetScope()
        {
            if (_scope != null)
            {
                return _scope;
            }

            // An empty host name, or one that NetworkHelper takes for loopback or this machine,
            // connects to "." instead of the name.
            var isLocal = string.IsNullOrEmpty(_hostName) || NetworkHelper.IsLoopbackOrMachineName(_hostName);
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                EnablePrivileges = true
            };

            // Credentials are set only for remote hosts, because WMI refuses user credentials on a
            // local connection; without a user name the caller's own identity is used.
            if (!isLocal && !string.IsNullOrEmpty(_userName))
            {
                options.Username = _userName;
                options.Password = _password;
            }

            // The path has the form \\host\root\MSCluster, with "." for the local machine.
            var scope = new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", isLocal ? "." : _hostName, ClusterNamespace), options);
            try
            {
                scope.Connect();
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is System.Runtime.InteropServices.COMException || ex is PlatformNotSupportedException)
            {
                throw new WmiException(string.Format(CultureInfo.InvariantCulture, "Cannot connect to the cluster WMI namespace on '{0}': {1}", _hostName, ex.Message), ex);
            }

            // Stored only after Connect succeeded, so later calls reuse the connected scope.
            _scope = scope;
            return scope;
        }

        private static string GetProperty(ManagementBaseObject managementObject, string name)
        {
            try
            {
                // An unknown property makes the indexer throw ManagementException, which is turned
                // into null here; a property whose value is null gives an empty string through
                // Convert.ToString.
                return Convert.ToString(managementObject[name], CultureInfo.InvariantCulture);
            }
            catch (ManagementException)
            {
                return null;
            }
        }

        private static bool IsIpAddress(string value)
        {
            IPAddress address;
            // Any text that IPAddress.TryParse accepts, IPv4 or IPv6, counts as an address.
            return IPAddress.TryParse(value, out address);
        }
    }
}
