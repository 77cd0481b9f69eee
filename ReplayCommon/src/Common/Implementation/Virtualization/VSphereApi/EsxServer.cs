/*
 * Connects to an ESXi host or vCenter web service, reads its inventory into an object store shared
 * with every created object, and answers lookups from that store. Connect must succeed first,
 * because GetService, and every method that calls it, throws until a logged-in connection is
 * stored. Refresh pages through one property collector query that starts at the root folder. It
 * turns each result into a typed object with CreateObject, sets it into the store, raises an added
 * or updated event, then removes objects it did not see and replaces the host list. FindVM,
 * GetVirtualMachineSummaries and GetSummary use what the last Refresh stored. Tasks are polled
 * once a second until they succeed, fail or are cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// An ESXi server or vCenter through its web service: logs in, reads the inventory (folders, datacenters,
    /// compute resources, resource pools, hosts, datastores, virtual machines) with one property collector query,
    /// and runs and waits for tasks.
    /// </summary>
    public class EsxServer : IEsxServerInternal
    {
        /// <summary>
        /// The oldest ESXi version whose virtual machines the Core protects.
        /// </summary>
        public static class MinSupportedEsxServerVersionForProtect
        {
            /// <summary>
            /// GetSummary marks a server supported when its product version is at least this: 6.7
            /// passes and 6.0 does not. A server whose version cannot be read also counts as
            /// supported.
            /// </summary>
            public static readonly Version MinSupportedVersion = new Version(6, 5);
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The pause between two reads of a task's info in WaitForTaskCompletion; the pause ends
        /// early when the cancellation token fires.
        /// </summary>
        private static readonly TimeSpan TaskPollInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Serializes Refresh, so two inventory reads never interleave their Set, RemoveAllExcept
        /// and host list replacement; the lookups do not take this lock.
        /// </summary>
        private readonly object _refreshGate = new object();
        private readonly TimeSpan _connectionLifetime;
        /// <summary>
        /// Every object CreateObject builds is given this same store, so objects can find their
        /// parents and children by id; the second constructor can take a store that others also
        /// hold.
        /// </summary>
        private readonly EsxObjectsDictionary _allObjects;
        private readonly IVimServiceFactory _vimServiceFactory;
        private readonly IEsxConnectionFactory _esxConnectionFactory;
        /// <summary>
        /// Per-request timeout of ten minutes that is passed to each new connection; the connection
        /// configuration service in the second constructor replaces it.
        /// </summary>
        private readonly TimeSpan _requestTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Keys are compared ordinally and with case. Refresh and Dispose leave this cache
        /// untouched, so its values outlive reconnections of this server object.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _cache = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        private EsxConnection _connection;
        /// <summary>
        /// Host summaries from the last Refresh. The list is replaced whole and not changed in
        /// place, so a list a caller already got from HostSystems stays as it was.
        /// </summary>
        private List<HostSystemInfo> _hostSystems = new List<HostSystemInfo>();

        /// <summary>
        /// With no factories, Connect builds an EsxConnection itself and the request timeout stays
        /// at its default. The shutdown token is the default token, which never fires, so the
        /// one-argument WaitForTaskCompletion waits until the task ends.
        /// </summary>
        public EsxServer(TimeSpan connectionLifetime)
        {
            _connectionLifetime = connectionLifetime;
            _allObjects = new EsxObjectsDictionary();
            ServerConfiguration = new EsxServerConfiguration();
        }

        /// <summary>
        /// A server whose connections come from the factories, with the timeouts of the connection settings, and
        /// whose inventory goes to the storage given. The cancellation token is the program's shutdown: waits for
        /// tasks stop with it.
        /// </summary>
        public EsxServer(
            IVimServiceFactory vimServiceFactory,
            IEsxConnectionFactory esxConnectionFactory,
            EsxObjectsStorage objectsStorage,
            CancellationToken shutdownCancellationToken,
            Replay.Common.Implementation.Virtualization.ESXi.Configuring.IEsxConnectionConfigurationService esxConnectionConfigurationService)
        {
            _vimServiceFactory = vimServiceFactory;
            _esxConnectionFactory = esxConnectionFactory;
            // A null storage is replaced by a new store of this server's own.
            _allObjects = objectsStorage ?? new EsxObjectsStorage();
            _shutdownCancellationToken = shutdownCancellationToken;
            // Without the service, the request timeout keeps its ten-minute default.
            if (esxConnectionConfigurationService != null)
            {
                _connectionLifetime = esxConnectionConfigurationService.ConnectionLifetime;
                _requestTimeout = esxConnectionConfigurationService.RequestTimeout;
            }

            ServerConfiguration = new EsxServerConfiguration();
        }

        private readonly CancellationToken _shutdownCancellationToken;

        public event EventHandler<EsxObjectEventArgs> EsxObjectAdded;

        public event EventHandler<EsxObjectEventArgs> EsxObjectUpdated;

        public string Server { get; private set; }

        public int Port { get; private set; }

        public string SslThumbprint
        {
            get { return _connection == null ? null : _connection.SslThumbprint; }
        }

        public bool IsConnected
        {
            // False before Connect, after Dispose, and whenever the stored connection itself
            // reports that it is not connected.
            get { return _connection != null && _connection.IsConnected; }
        }

        public IEsxConnection Connection
        {
            get { return _connection; }
        }

        public IEsxObjectsDictionary<EsxObjectBase> AllObjects
        {
            get { return _allObjects; }
        }

        /// <summary>
        /// These views filter the store by type each time they are read and return a copied list,
        /// so they show the inventory as it is at that moment and a later Refresh does not change
        /// them.
        /// </summary>
        public IEnumerable<IEsxDatacenter> Datacenters
        {
            get { return Objects<IEsxDatacenter>(); }
        }

        public IEnumerable<IEsxVirtualMachine> VirtualMachines
        {
            get { return Objects<IEsxVirtualMachine>(); }
        }

        public IEnumerable<EsxComputeResource> ComputeResources
        {
            get { return Objects<EsxComputeResource>(); }
        }

        public IEnumerable<IEsxResourcePool> ResourcePools
        {
            get { return Objects<IEsxResourcePool>(); }
        }

        public IEnumerable<IEsxDatastore> Datastores
        {
            get { return Objects<IEsxDatastore>(); }
        }

        public Version EsxServerVersion
        {
            get { return VersionInfo == null ? null : VersionInfo.ProductVersion; }
        }

        public EsxServerVersionInfo VersionInfo { get; set; }

        public ICollection<HostSystemInfo> HostSystems
        {
            get { return _hostSystems; }
        }

        /// <summary>
        /// Reads the network configuration live from the server for the first host in the store; it
        /// needs a connection and gives null when no host was read. With several hosts, the store's
        /// order decides which host is used.
        /// </summary>
        public HostNetworkInfo ServerNetworkInfo
        {
            get
            {
                var host = Objects<EsxHostSystem>().FirstOrDefault();
                return host == null ? null : GetDynamicProperty(new ManagedObjectReference { type = "HostSystem", Value = host.Id }, "config.network") as HostNetworkInfo;
            }
        }

        public EsxServerConfiguration ServerConfiguration { get; private set; }

        /// <summary>
        /// Server and port are recorded before the login, so they stay set even when the login
        /// fails. The factories are used only when both of them were given.
        /// </summary>
        public void Connect(string server, int port, string userName, string password)
        {
            Server = server;
            Port = port;
            var connection = _esxConnectionFactory != null && _vimServiceFactory != null
                ? _esxConnectionFactory.Create(_vimServiceFactory, server, port, _requestTimeout)
                : new EsxConnection(server, port, _requestTimeout);
            // On a failed login the new connection is disposed, and the error is rethrown as a
            // VcenterException naming server, port and user; _connection keeps whatever it held
            // before.
            try
            {
                connection.Login(userName, password);
            }
            catch (Exception e)
            {
                connection.Dispose();
                throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Unable to connect to '{0}:{1}' as '{2}': {3}", server, port, userName, e.Message), e);
            }

            // Only a logged-in connection is stored. A vCenter is told from a standalone host by
            // the about info's API type, compared without case; a missing about info leaves every
            // value null and IsVcenter false.
            _connection = connection;
            var about = connection.ServiceContent.about;
            ServerConfiguration = new EsxServerConfiguration
            {
                IsVcenter = about != null && string.Equals(about.apiType, "VirtualCenter", StringComparison.OrdinalIgnoreCase),
                InstanceUuid = about == null ? null : about.instanceUuid
            };
            VersionInfo = new EsxServerVersionInfo
            {
                ProductVersion = about == null ? null : VimPropertyValues.AsVersion(about.version),
                ApiVersion = about == null ? null : about.apiVersion,
                Build = about == null ? null : about.build
            };
        }

        /// <summary>
        /// Hands the live service to the caller. When there is no connection, GetService throws
        /// VcenterException before the action runs.
        /// </summary>
        public void Query(Action<VimService> serviceAction)
        {
            serviceAction(GetService());
        }

        public T Query<T>(Func<VimService, T> serviceAction)
        {
            return serviceAction(GetService());
        }

        public void Refresh()
        {
            lock (_refreshGate)
            {
                var contents = RetrieveInventory();
                // Collects the ids read in this pass, ignoring case, for RemoveAllExcept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var hosts = new List<HostSystemInfo>();
                foreach (var content in contents)
                {
                    // Types that CreateObject does not handle come back null and raise no event.
                    var esxObject = CreateObject(content);
                    if (esxObject == null)
                    {
                        continue;
                    }

                    seen.Add(esxObject.Id);
                    // Added or updated is decided before Set, because Set makes the id present.
                    // Every object read raises one of the two events, even when none of its values
                    // changed.
                    var isNew = !_allObjects.ContainsKey(esxObject.Id);
                    _allObjects.Set(esxObject);
                    var hostSystem = esxObject as EsxHostSystem;
                    if (hostSystem != null)
                    {
                        hosts.Add(new HostSystemInfo { Id = hostSystem.Id, Name = hostSystem.Name, ProductVersion = hostSystem.ProductVersion, ServerCpuInfo = hostSystem.CpuInfo });
                    }

                    // Handlers run on this thread while the refresh lock is held, and they see the
                    // store partly updated for this pass.
                    Raise(isNew ? EsxObjectAdded : EsxObjectUpdated, esxObject);
                }

                // Objects missing from this read are removed only after every new object has been
                // set, and the host list is then swapped in one assignment.
                _allObjects.RemoveAllExcept(seen);
                _hostSystems = hosts;
                _logger.Debug("Inventory of '{0}' read: {1} objects, {2} virtual machines", Server, _allObjects.Count, VirtualMachines.Count());
            }
        }

        public EsxServerSummary GetSummary()
        {
            var about = GetServiceContent().about ?? new AboutInfo();
            Guid serverId;
            // Without a parsable instance UUID, the id is made by ToGuid from the lower-cased text
            // "server:port"; for example, host "ESX1" on port 443 gives "esx1:443".
            if (!Guid.TryParse(about.instanceUuid, out serverId))
            {
                serverId = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", Server, Port).ToLowerInvariant().ToGuid(true);
            }

            // The about info and version are read live from the server, while IsVirtualCenter
            // comes from Connect and the machine count and processors come from the last Refresh.
            var version = VimPropertyValues.AsVersion(about.version);
            return new EsxServerSummary
            {
                ServerId = serverId,
                Name = about.name,
                FullName = about.fullName,
                Version = about.version,
                Build = about.build,
                IsVirtualCenter = ServerConfiguration.IsVcenter,
                IsSupportedVersion = version == null || version >= MinSupportedEsxServerVersionForProtect.MinSupportedVersion,
                VirtualMachinesCount = VirtualMachines.Count(),
                Processors = GetProcessors()
            };
        }

        /// <summary>
        /// One processor per CPU package of every host the inventory read, its cores and threads an equal share of
        /// the host's; the clock speed in MHz. ESXi hosts are x64 machines.
        /// </summary>
        private Replay.Common.Contracts.Metadata.System.ProcessorCollection GetProcessors()
        {
            var processors = new Replay.Common.Contracts.Metadata.System.ProcessorCollection();
            foreach (var cpuInfo in _hostSystems.Select(h => h.ServerCpuInfo).Where(c => c != null))
            {
                // A package count of 0 is treated as 1. A host with 2 packages, 16 cores and 32
                // threads gives two processors of 8 cores and 16 threads each. Integer division
                // drops remainders, so 3 cores in 2 packages give 1 core each. A clock of
                // 2,600,000,000 Hz becomes 2600.
                var packages = Math.Max(1, (int)cpuInfo.numCpuPackages);
                for (var i = 0; i < packages; i++)
                {
                    processors.Add(new Replay.Common.Contracts.Metadata.System.Processor
                    {
                        Architecture = Replay.Common.Contracts.Metadata.System.ProcessorArchitecture.X64,
                        NumberOfCores = (ushort)Math.Max(0, cpuInfo.numCpuCores / packages),
                        NumberOfThreads = (ushort)Math.Max(0, cpuInfo.numCpuThreads / packages),
                        ClockSpeed = cpuInfo.hz / 1000000
                    });
                }
            }

            return processors;
        }

        public EsxServerInfo GetInfo(string server, int port = -1)
        {
            // The port falls back from the argument to the connected port and then to 443. For
            // example, GetInfo("h") before Connect gives an https URI for h on port 443.
            var effectivePort = port > 0 ? port : (Port > 0 ? Port : 443);
            return new EsxServerInfo
            {
                Server = server,
                Port = effectivePort,
                Uri = new UriBuilder(Uri.UriSchemeHttps, server, effectivePort).Uri,
                IsVcenter = ServerConfiguration.IsVcenter
            };
        }

        /// <summary>
        /// Always throws NotSupportedException; UpdateVM and QueryDataStoreFiles do the same.
        /// </summary>
        public IEsxVirtualMachine CreateVM(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Creating virtual machines is done by the export to ESXi, which is not part of this client.");
        }

        public IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Updating virtual machines is done by the export to ESXi, which is not part of this client.");
        }

        /// <summary>
        /// A null location gives null. A match by location URI wins first; otherwise the first
        /// machine whose name matches without case is returned.
        /// </summary>
        public IEsxVirtualMachine FindVM(EsxVirtualMachineLocation location, bool searchInAllResourcePools = true)
        {
            if (location == null)
            {
                return null;
            }

            var machines = VirtualMachines.ToList();
            if (location.Uri != null)
            {
                var byUri = machines.FirstOrDefault(vm => vm.Location.Uri == location.Uri);
                if (byUri != null)
                {
                    return byUri;
                }
            }

            // With searchInAllResourcePools true, which is the default, the pool is ignored. With
            // false, the machine's pool id must also match, unless the location gives no pool id.
            return machines.FirstOrDefault(vm =>
                string.Equals(vm.Name, location.Name, StringComparison.OrdinalIgnoreCase)
                && (searchInAllResourcePools || string.IsNullOrEmpty(location.ResourcePoolId) || string.Equals(vm.ResourcePoolId, location.ResourcePoolId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Each non-empty id of the location must be in the store from the last Refresh; empty ids
        /// are allowed, and a null location throws ArgumentNullException.
        /// </summary>
        public void ValidateEsxVirtualMachineLocation(EsxVirtualMachineLocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            foreach (var id in new[] { location.DatacenterId, location.ComputeResourceId, location.ResourcePoolId, location.DatastoreId, location.FolderId })
            {
                if (!string.IsNullOrEmpty(id) && !_allObjects.ContainsKey(id))
                {
                    throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "The object '{0}' of the location of virtual machine '{1}' was not found on '{2}'.", id, location.Name, Server));
                }
            }
        }

        /// <summary>
        /// Starts the destroy task, waits for it with the given token, then reads the whole
        /// inventory again so the machine leaves the store. If the wait throws, no Refresh happens.
        /// </summary>
        public void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken)
        {
            var task = GetService().Destroy_Task(VirtualMachineReference(machine.Id));
            WaitForTaskCompletion(task, null, cancellationToken);
            Refresh();
        }

        public bool VMExists(EsxVirtualMachineLocation location)
        {
            return FindVM(location) != null;
        }

        /// <summary>
        /// Compares only inventory names, ignoring case, and resolves no addresses; an IP address
        /// finds a host only when the host is named by that address.
        /// </summary>
        public IEsxHostSystem FindHostSystem(string hostNameOrAddress)
        {
            return Objects<IEsxHostSystem>().FirstOrDefault(h => string.Equals(h.Name, hostNameOrAddress, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly)
        {
            var machines = VirtualMachines;
            // A machine passes when it descends from any listed parent that is in the store. Ids
            // not in the store are ignored, so a list of only unknown ids gives no machines.
            if (parentIds != null && parentIds.Count > 0)
            {
                machines = machines.Where(vm => parentIds.Any(id => _allObjects.ContainsKey(id) && vm.IsDescendantOf(_allObjects[id])));
            }

            if (isAvailableOnly)
            {
                // Available means not orphaned, with a host that is either unknown or connected.
                machines = machines.Where(vm => !vm.IsOrphaned && (vm.HostSystem == null || vm.HostSystem.ConnectionState == EsxHostSystemConnectionState.Connected));
            }

            // The deferred filters run here, once, over the copied list of machines.
            return machines.Select(vm => vm.GetShortSummary()).ToList();
        }

        public IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind)
        {
            // Only direct children are returned, matched by parent id without case. The machines
            // view keeps folders, datacenters and machines. The storage view keeps folders,
            // datacenters and datastores. Any other view keeps everything except datastores.
            var children = _allObjects.Select(x => x.Value).Where(x => string.Equals(x.ParentId, parentObjectId, StringComparison.OrdinalIgnoreCase));
            switch (viewKind)
            {
                case InventoryViewKind.VirtualMachinesAndTemplates:
                    return children.Where(x => x is EsxFolder || x is EsxDatacenter || x is IEsxVirtualMachine).ToList();
                case InventoryViewKind.Storage:
                    return children.Where(x => x is EsxFolder || x is EsxDatacenter || x is IEsxDatastore).ToList();
                default:
                    return children.Where(x => !(x is IEsxDatastore)).ToList();
            }
        }

        public Uri GetEsxObjectUri(IEsxObject esxObject)
        {
            return new UriBuilder(Uri.UriSchemeHttps, Server, Port > 0 ? Port : 443, esxObject.Id).Uri;
        }

        public IEnumerable<EsxFileLocation> QueryDataStoreFiles(string datacenterId, string computerResourceId, string dataStoreId, string path, string[] patterns)
        {
            throw new NotSupportedException("Searching datastores is done by the export to ESXi, which is not part of this client.");
        }

        public ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference objRef, string[] properties)
        {
            // Null or empty properties ask for all of the object's properties. A null collector
            // means the service's own property collector.
            var spec = new PropertyFilterSpec
            {
                propSet = new[] { new PropertySpec { type = objRef.type, pathSet = properties, all = properties == null || properties.Length == 0, allSpecified = true } },
                objectSet = new[] { new ObjectSpec { obj = objRef, skip = false, skipSpecified = true } }
            };
            // Only this first page is returned; no continuation token is followed, unlike
            // RetrieveInventory.
            var result = GetService().RetrievePropertiesEx(collector ?? GetServiceContent().propertyCollector, new[] { spec }, new RetrieveOptions());
            return result == null || result.objects == null ? new ObjectContent[0] : result.objects;
        }

        public object GetDynamicProperty(ManagedObjectReference morRef, string propertyName)
        {
            var contents = GetObjectProperties(GetServiceContent().propertyCollector, morRef, new[] { propertyName });
            // Takes the first returned object and looks up the value under the same property path.
            return VimPropertyValues.Get(VimPropertyValues.ToDictionary(contents.FirstOrDefault()), propertyName);
        }

        public void WaitForRunningTasks(ManagedObjectReference entityReference, CancellationToken cancellationToken)
        {
            // Waits, one task after another, for each recent task of the entity that is running or
            // queued. Finished tasks, and tasks whose info cannot be read, are passed over.
            foreach (var task in VimPropertyValues.AsReferences(GetDynamicProperty(entityReference, "recentTask")))
            {
                var info = GetDynamicProperty(task, "info") as TaskInfo;
                if (info != null && (info.state == "running" || info.state == "queued"))
                {
                    WaitForTaskCompletion(task, null, cancellationToken);
                }
            }
        }

        public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback = null)
        {
            // Uses the shutdown token from the constructor, so only program shutdown ends this
            // wait before the task does.
            WaitForTaskCompletion(task, callback, _shutdownCancellationToken);
        }

        public void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken)
        {
            while (true)
            {
                // The task info is read again on each round; a null info means the task cannot be
                // found, and the wait fails.
                var info = GetDynamicProperty(task, "info") as TaskInfo;
                if (info == null)
                {
                    throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Task '{0}' on '{1}' was not found.", task.Value, Server));
                }

                switch (info.state)
                {
                    // On success the callback always ends with 100 of 100, even when no progress
                    // was reported before.
                    case "success":
                        if (callback != null)
                        {
                            callback(100, 100);
                        }

                        return;
                    case "error":
                        // The server's localized message, or an empty slot when the task gives no
                        // error object, goes into the VcenterException.
                        var message = info.error == null ? null : info.error.localizedMessage;
                        throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Task '{0}' ({1}) on '{2}' failed: {3}", info.descriptionId, task.Value, Server, message));
                }

                // Progress is reported only when the server set it, as a percentage out of 100.
                if (callback != null && info.progressSpecified)
                {
                    callback(info.progress, 100);
                }

                // Cancellation is checked only after the state, so a task that already succeeded
                // returns instead of throwing. A cancelable task is asked to cancel, and a failed
                // request is only logged. Either way OperationCanceledException follows at once,
                // without waiting for the task to stop.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (info.cancelable)
                    {
                        try
                        {
                            GetService().CancelTask(task);
                        }
                        catch (Exception e)
                        {
                            _logger.DebugException(e, "Unable to cancel task '{0}' on '{1}'", task.Value, Server);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                }

                // WaitOne returns early when cancellation is requested, and the next round reads
                // the state once more before it throws.
                cancellationToken.WaitHandle.WaitOne(TaskPollInterval);
            }
        }

        public void AnswerQuestion(ManagedObjectReference virtualMachine, string questionId, string answer)
        {
            GetService().AnswerVM(virtualMachine, questionId, answer);
        }

        public void SetCachedValue(string key, object value)
        {
            // Overwrites any value already under the key.
            _cache[key] = value;
        }

        /// <summary>
        /// Gives null for a missing key; IsCacheContains tells that apart from a stored null.
        /// </summary>
        public object GetCachedValue(string key)
        {
            object value;
            return _cache.TryGetValue(key, out value) ? value : null;
        }

        public void RemoveCachedValue(string key)
        {
            object value;
            // A missing key is not an error.
            _cache.TryRemove(key, out value);
        }

        public bool IsCacheContains(string key)
        {
            return _cache.ContainsKey(key);
        }

        public void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken)
        {
            // Disks are attached to the Core's own virtual machine only by the HotAdd transport of the virtual disk
            // library, which detaches them itself when a connection is cleaned up; nothing is left to detach here.
            _logger.Debug("No virtual disks are attached by this client to detach on '{0}'", Server);
        }

        public void Dispose()
        {
            // The field is cleared before the dispose, so IsConnected and GetService stop seeing
            // the connection; a second Dispose finds null and does nothing.
            var connection = _connection;
            _connection = null;
            if (connection != null)
            {
                connection.Dispose();
            }
        }

        internal VimService GetService()
        {
            // Reads the field once into a local, so the check and the returned service use the
            // same connection object.
            var connection = _connection;
            if (connection == null || !connection.IsConnected)
            {
                throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Not connected to '{0}:{1}'.", Server, Port));
            }

            return connection.Service;
        }

        internal ServiceContent GetServiceContent()
        {
            // Called only for its connection check; it throws when not connected.
            GetService();
            return _connection.ServiceContent;
        }

        internal static ManagedObjectReference VirtualMachineReference(string id)
        {
            // The id is the managed object id that Refresh stored for the machine.
            return new ManagedObjectReference { type = "VirtualMachine", Value = id };
        }

        private IEnumerable<T> Objects<T>()
        {
            // ToList copies the filtered values, so callers get a snapshot.
            return _allObjects.Select(x => x.Value).OfType<T>().ToList();
        }

        private void Raise(EventHandler<EsxObjectEventArgs> handler, EsxObjectBase esxObject)
        {
            if (handler != null)
            {
                handler(this, new EsxObjectEventArgs(esxObject));
            }
        }

        private List<ObjectContent> RetrieveInventory()
        {
            var content = GetServiceContent();
            // One filter starts at the root folder. The traversal specs lead to the other objects,
            // and each property spec names only the paths that CreateObject reads for that type.
            var spec = new PropertyFilterSpec
            {
                objectSet = new[] { new ObjectSpec { obj = content.rootFolder, skip = false, skipSpecified = true, selectSet = InventoryTraversal() } },
                propSet = new[]
                {
                    Properties("Folder", "name", "parent"),
                    Properties("Datacenter", "name", "parent", "vmFolder", "hostFolder"),
                    Properties("ComputeResource", "name", "parent", "resourcePool", "datastore"),
                    Properties("ResourcePool", "name", "parent", "owner"),
                    Properties("HostSystem", "name", "parent", "runtime.connectionState", "runtime.inMaintenanceMode", "summary.config.product.version", "hardware.cpuInfo"),
                    Properties("Datastore", "summary", "parent"),
                    Properties("VirtualMachine", "name", "parent", "resourcePool", "runtime.host", "config.uuid")
                }
            };

            var service = GetService();
            var result = new List<ObjectContent>();
            // Results come in pages; each page's token asks for the next page, and a null or empty
            // token ends the loop.
            var page = service.RetrievePropertiesEx(content.propertyCollector, new[] { spec }, new RetrieveOptions());
            while (page != null)
            {
                if (page.objects != null)
                {
                    result.AddRange(page.objects);
                }

                page = string.IsNullOrEmpty(page.token) ? null : service.ContinueRetrievePropertiesEx(content.propertyCollector, page.token);
            }

            return result;
        }

        private static PropertySpec Properties(string type, params string[] paths)
        {
            return new PropertySpec { type = type, pathSet = paths, all = false, allSpecified = true };
        }

        private static SelectionSpec[] InventoryTraversal()
        {
            // Specs refer to each other by name, so each name in a selectSet must match a spec
            // name in this array. The folder spec recurses into itself, into datacenters' VM and
            // host folders and into compute resources, and resource pools recurse into child pools
            // and their machines.
            Func<string, SelectionSpec> select = name => new SelectionSpec { name = name };
            return new SelectionSpec[]
            {
                new TraversalSpec { name = "folderTraversal", type = "Folder", path = "childEntity", skip = false, skipSpecified = true, selectSet = new[] { select("folderTraversal"), select("datacenterVmTraversal"), select("datacenterHostTraversal"), select("datacenterDatastoreTraversal"), select("computeResourceHostTraversal"), select("computeResourcePoolTraversal"), select("computeResourceDatastoreTraversal") } },
                new TraversalSpec { name = "datacenterVmTraversal", type = "Datacenter", path = "vmFolder", skip = false, skipSpecified = true, selectSet = new[] { select("folderTraversal") } },
                new TraversalSpec { name = "datacenterHostTraversal", type = "Datacenter", path = "hostFolder", skip = false, skipSpecified = true, selectSet = new[] { select("folderTraversal") } },
                new TraversalSpec { name = "datacenterDatastoreTraversal", type = "Datacenter", path = "datastore", skip = false, skipSpecified = true },
                new TraversalSpec { name = "computeResourceHostTraversal", type = "ComputeResource", path = "host", skip = false, skipSpecified = true },
                new TraversalSpec { name = "computeResourcePoolTraversal", type = "ComputeResource", path = "resourcePool", skip = false, skipSpecified = true, selectSet = new[] { select("resourcePoolTraversal") } },
                new TraversalSpec { name = "computeResourceDatastoreTraversal", type = "ComputeResource", path = "datastore", skip = false, skipSpecified = true },
                new TraversalSpec { name = "resourcePoolTraversal", type = "ResourcePool", path = "resourcePool", skip = false, skipSpecified = true, selectSet = new[] { select("resourcePoolTraversal"), select("resourcePoolVmTraversal") } },
                new TraversalSpec { name = "resourcePoolVmTraversal", type = "ResourcePool", path = "vm", skip = false, skipSpecified = true }
            };
        }

        private EsxObjectBase CreateObject(ObjectContent content)
        {
            if (content == null || content.obj == null)
            {
                return null;
            }

            // Ids are the server's managed object values.
            var id = content.obj.Value;
            var properties = VimPropertyValues.ToDictionary(content);
            var name = VimPropertyValues.AsString(VimPropertyValues.Get(properties, "name"));
            var parentId = VimPropertyValues.AsString(VimPropertyValues.Get(properties, "parent"));
            // Cluster compute resources share the compute resource class and set its flag, and
            // virtual apps become resource pools. Any other type gives null, which Refresh skips.
            switch (content.obj.type)
            {
                case "Folder":
                    return new EsxFolder(id, name, parentId, _allObjects);
                case "Datacenter":
                    return new EsxDatacenter(id, name, parentId,
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "vmFolder")),
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "hostFolder")),
                        _allObjects);
                case "ComputeResource":
                case "ClusterComputeResource":
                    var computeResource = new EsxComputeResource(id, name, parentId,
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "resourcePool")),
                        content.obj.type == "ClusterComputeResource",
                        _allObjects);
                    // Only datastore ids are kept, and they are resolved on read. Datastores that
                    // come later in the same Refresh, or after it, are therefore still found.
                    var datastoreIds = VimPropertyValues.AsReferences(VimPropertyValues.Get(properties, "datastore")).Select(x => x.Value).ToList();
                    computeResource.Datastores = new LazyDatastores(_allObjects, datastoreIds);
                    return computeResource;
                case "ResourcePool":
                case "VirtualApp":
                    return new EsxResourcePool(id, name, parentId, VimPropertyValues.AsString(VimPropertyValues.Get(properties, "owner")), _allObjects);
                case "HostSystem":
                    return new EsxHostSystem(id, name, parentId,
                        EsxHostSystem.ParseConnectionState(VimPropertyValues.AsString(VimPropertyValues.Get(properties, "runtime.connectionState"))),
                        VimPropertyValues.AsBool(VimPropertyValues.Get(properties, "runtime.inMaintenanceMode")),
                        VimPropertyValues.AsVersion(VimPropertyValues.Get(properties, "summary.config.product.version")),
                        _allObjects)
                    {
                        CpuInfo = VimPropertyValues.Get(properties, "hardware.cpuInfo") as HostCpuInfo
                    };
                case "Datastore":
                    // A datastore takes no name here; its summary is passed in instead.
                    return new EsxDatastore(id, parentId, VimPropertyValues.Get(properties, "summary") as DatastoreSummary, _allObjects);
                case "VirtualMachine":
                    // Each virtual machine gets a reference to this server as well as the shared
                    // store.
                    return new EsxVirtualMachine(this, id, name, parentId,
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "resourcePool")),
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "runtime.host")),
                        VimPropertyValues.AsString(VimPropertyValues.Get(properties, "config.uuid")),
                        _allObjects);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The datastores of a compute resource, looked up in the inventory when read.
        /// </summary>
        private sealed class LazyDatastores : IEnumerable<IEsxDatastore>
        {
            private readonly IEsxObjectsDictionary<EsxObjectBase> _allObjects;
            private readonly IList<string> _ids;

            public LazyDatastores(IEsxObjectsDictionary<EsxObjectBase> allObjects, IList<string> ids)
            {
                _allObjects = allObjects;
                _ids = ids;
            }

            public IEnumerator<IEsxDatastore> GetEnumerator()
            {
                // Ids that are missing from the store, or that no longer map to a datastore, are
                // skipped, so each enumeration shows the store as it is at that moment.
                foreach (var id in _ids)
                {
                    EsxObjectBase datastore;
                    if (_allObjects.TryGetValue(id, out datastore) && datastore is IEsxDatastore)
                    {
                        yield return (IEsxDatastore)datastore;
                    }
                }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
