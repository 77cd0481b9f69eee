namespace Replay.Core.Implementation.VSphere
{
    using System;
    using System.Linq;
    using System.Globalization;
    using System.Runtime.Caching;
    using System.Threading;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Common.Contracts.Virtualization.VSphereApi;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.Implementation.Virtualization.VSphereApi;

    /// <summary>
    /// This class rely on .NET Caching to control esxServer objects.
    /// This class accumulate two responsibilities. It helps to client to manage esxServer objects via KeepAlive/Release
    /// methods and it gives possibility to use object cashing features.
    /// Esx server has methods to manage virtual machines remotely, so it is very important to hold one object per
    /// connection, and avoid impact to VCenter performance.
    /// Use only one instance of EsxServersPool per application.
    /// </summary>
    public sealed class EsxServersPool : IDisposable
    {
        /// <summary>
        /// Object cache name.
        /// </summary>
        private const string ObjectCacheName = "EsxServersPool";

        /// <summary>
        /// _poolGate.
        /// </summary>
        private readonly object _poolGate = new object();
        
        /// <summary>
        /// EsxServer factory.
        /// </summary>
        private readonly IEsxServerFactory _serverFactory;

        /// <summary>
        /// MemoryCache instance.
        /// </summary>
        private MemoryCache _memoryCache;

        /// <summary>
        /// Keep ref count.
        /// </summary>
        private readonly Dictionary<string, int> _refCounts = new Dictionary<string, int>();

        /// <summary>
        /// pool lock.
        /// </summary>
        private ReaderWriterLockSlim _refLock;

        /// <summary>
        /// Initializes a new instance of the <see cref="EsxServersPool" /> class.
        /// </summary>
        /// <param name="serverFactory">Server factory.</param>
        public EsxServersPool(IEsxServerFactory serverFactory)
        {
            // One cache entry holds one connected wrapper per server, port, login and password.
            // _refCounts counts KeepAlive calls not yet matched by Release for each key, and only
            // entries with a count above zero are renewed on expiry.
            this._serverFactory = serverFactory;
            this._memoryCache = new MemoryCache(ObjectCacheName);
            // Recursion must stay allowed. UpdateCallback and Remove hold the read lock while
            // disposing a wrapper, and the wrapper's Dispose calls RemoveWithoutDispose, which
            // takes the read lock again on the same thread.
            this._refLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        /// <summary>
        /// Gets or sets connection lifetime.
        /// </summary>
        public TimeSpan ConnectionLifetime { get; set; }

        /// <summary>
        /// Gets connected esxServer from cache or create new one and store in cache.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <param name="userName">VSphere login.</param>
        /// <param name="password">VSphere password.</param>
        /// <returns>Connected VSphere server.</returns>
        public IEsxServer Get(string server, int port, string userName, string password)
        {
            // This first lookup takes no lock, so a cache hit costs no contention. Only a miss
            // goes on to the locked path.
            var esxServer = this.GetInternal(server, port, userName, password);
            // A null result means no cached entry exists, either because it was never created or
            // because it expired.
            return esxServer ?? SetInternal(server, port, userName, password);
        }

        /// <summary>
        /// Keeps connection alive.
        /// </summary>
        /// <param name="esxServer">Connected VSphere server.</param>
        public void KeepAlive(IEsxServer esxServer)
        {
            this.RefWriteLock(() =>
            {
                // The key is found by reference equality across all cache entries. This lookup
                // grows with the number of cached servers.
                var key = this._memoryCache.FirstOrDefault(item => item.Value == esxServer).Key;
                // A server that is no longer in the cache, or was never in it, is ignored and no
                // count is created for it.
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                // The write lock is needed because _refCounts is a plain Dictionary and is also
                // read from UpdateCallback.
                this.IncrementRefCount(key);
            });
        }

        /// <summary>
        /// Release esxServer, esxServer will not dispose automatically, wait while connection pool remove it.
        /// Release should be call after KeepALive.
        /// </summary>
        /// <param name="esxServer">The ESXServer to Release.</param>
        public void Release(IEsxServer esxServer)
        {
            this.RefWriteLock(() =>
            {
                // The key is looked up by reference the same way KeepAlive does it, so only a
                // wrapper handed out by this pool is matched.
                var key = this._memoryCache.FirstOrDefault(item => item.Value == esxServer).Key;
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                // The server is not disposed here. At a count of zero, the entry is disposed only
                // when the cache next expires it.
                this.DecrementRefCount(key);
            });
        }

        /// <summary>
        /// Removes esxServer from cache immediately and dispose.
        /// Use this method if connection is broken.
        /// </summary>
        /// <param name="esxServer">VSphere server.</param>
        public void Remove(IEsxServer esxServer)
        {
            this.RefReadLock(() =>
            {
                if (esxServer != null)
                {
                    // Single throws when the server is not in the cache, and the server is then
                    // not disposed.
                    var item = this._memoryCache.Single(x => x.Value == esxServer);
                    this._memoryCache.Remove(item.Key);
                    // The wrapper's Dispose runs RemoveWithoutDispose again. That call finds
                    // nothing because the entry was already removed.
                    esxServer.Dispose();
                }
            });
        }

        /// <summary>
        /// Dispose internals.
        /// </summary>
        public void Dispose()
        {
            // Both fields are set to null, so calling Dispose a second time does nothing.
            if (this._memoryCache != null)
            {
                this._memoryCache.Dispose();
                this._memoryCache = null;
            }

            if (this._refLock != null)
            {
                this._refLock.Dispose();
                this._refLock = null;
            }
        }

        internal void RemoveWithoutDispose(IEsxServer esxServer)
        {
            // The wrapper's Dispose calls this method, so it runs for servers that were never
            // cached, such as one that failed to connect in SetInternal.
            this.RefReadLock(() =>
            {
                if (esxServer != null)
                {
                    var item = this._memoryCache.SingleOrDefault(x => x.Value == esxServer);
                    // When nothing matches, SingleOrDefault returns the default pair, whose key is
                    // null. Comparing against that default skips removing with a null key.
                    if (!item.Equals(default(KeyValuePair<string, object>)))
                    {
                        this._memoryCache.Remove(item.Key);
                    }
                }
            });
        }

        /// <summary>
        /// Gets internal IEsxServerInternal.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <param name="userName">VSphere login.</param>
        /// <param name="password">VSphere password.</param>
        /// <returns>IEsxServerInternal instance.</returns>
        private IEsxServerInternal GetInternal(string server, int port, string userName, string password)
        {
            // The key is derived from all four values, so the same host under another login or
            // password gets a separate connection.
            var key = GetKey(server, port, userName, password);
            return this._memoryCache.Get(key) as IEsxServerInternal;
        }

        /// <summary>
        /// Sets ESX server object to cache.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <param name="userName">VSphere login.</param>
        /// <param name="password">VSphere password.</param>
        /// <returns>ESX server object.</returns>
        private IEsxServerInternal SetInternal(string server, int port, string userName, string password)
        {
            // Two callers can both miss in Get at the same time. Checking again under the gate
            // makes sure only the first one creates and connects a server, and the second gets
            // that same object.
            lock (this._poolGate)
            {
                var esxServer = GetInternal(server, port, userName, password);
                if (esxServer != null)
                {
                    return esxServer;
                }

                try
                {
                    // The cache stores the wrapper rather than the factory object, so disposing it
                    // also clears its own cache entry. The factory receives the same lifetime that
                    // the cache policy uses.
                    esxServer = new EsxServerWrapper(this, this._serverFactory.Create(this.ConnectionLifetime));
                    esxServer.Connect(server, port, userName, password);

                    // Refresh subsets on first connect.
                    esxServer.Refresh();
                    var key = GetKey(server, port, userName, password);
                    // The server is cached only after Connect and Refresh both succeed, so a
                    // lookup here never returns one that failed either step.
                    this._memoryCache.Set(key, esxServer, CreateCacheItemPolicy());
                }
                catch (Exception)
                {
                    // esxServer is null here only when Create itself threw. A wrapper that failed
                    // to connect is disposed and never added to the cache.
                    if (esxServer != null)
                    {
                        esxServer.Dispose();
                    }

                    throw;
                }

                return esxServer;
            }
        }

        /// <summary>
        /// Creates CacheItemPolicy which depends on connection lifetime.
        /// </summary>
        /// <returns>CacheItemPolicy.</returns>
        private CacheItemPolicy CreateCacheItemPolicy()
        {
            // SlidingExpiration restarts on every cache read of the key. For example, with a 10
            // minute lifetime, an entry read every 5 minutes never reaches expiry. A lifetime left
            // at zero equals MemoryCache.NoSlidingExpiration, so entries never expire by time.
            return new CacheItemPolicy
                    {
                        UpdateCallback = this.UpdateCallback,
                        SlidingExpiration = this.ConnectionLifetime
                    };
        }

        /// <summary>
        /// Increment ref count.
        /// </summary>
        /// <param name="key">The key.</param>
        private void IncrementRefCount(string key)
        {
            // The first KeepAlive for a key starts its count at 1.
            if (this._refCounts.ContainsKey(key))
            {
                this._refCounts[key] += 1;
            }
            else
            {
                this._refCounts.Add(key, 1);
            }
        }

        /// <summary>
        /// Decrement ref count.
        /// </summary>
        /// <param name="key">The key.</param>
        private void DecrementRefCount(string key)
        {
            // An unknown key is ignored, so an extra Release can never drive a count below zero.
            if (this._refCounts.ContainsKey(key))
            {
                var count = this._refCounts[key];
                count = count - 1;

                if (count == 0)
                {
                    // The key is removed at zero instead of being stored as 0. GetRefCount reports
                    // 0 for both cases.
                    this._refCounts.Remove(key);
                }
                else
                {
                    this._refCounts[key] = count;
                }
            }
        }

        /// <summary>
        /// Gets ref count.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The ref count.</returns>
        private int GetRefCount(string key)
        {
            // A null or empty key counts as 0 and is never used to index the dictionary.
            return !string.IsNullOrEmpty(key) && this._refCounts.ContainsKey(key) 
                      ? this._refCounts[key] 
                      : 0;
        }

        /// <summary>
        /// Internal read lock.
        /// </summary>
        /// <param name="action">The action.</param>
        private void RefReadLock(Action action)
        {
            _refLock.EnterReadLock();
            try
            {
                action.Invoke();
            }
            finally
            {
                _refLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Internal write lock.
        /// </summary>
        /// <param name="action">The action.</param>
        private void RefWriteLock(Action action)
        {
            _refLock.EnterWriteLock();
            try
            {
                action.Invoke();
            }
            finally
            {
                _refLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Make second try to extend esxServer object in cache.
        /// </summary>
        /// <param name="arguments">CacheEntryUpdateArguments.</param>
        private void UpdateCallback(CacheEntryUpdateArguments arguments)
        {
            // MemoryCache calls this just before it removes an entry. Setting UpdatedCacheItem
            // keeps the entry, and leaving it unset lets the entry go.
            this.RefReadLock(() =>
            {
                var item = this._memoryCache.Get(arguments.Key) as IEsxServerInternal;
                var count = this.GetRefCount(arguments.Key);
                // An entry is renewed only when it expired while still in use. For example, after
                // two KeepAlive calls and one Release the count is 1, so the same wrapper is
                // stored again for another ConnectionLifetime. After the second Release the count
                // is 0, and the next expiry disposes it.
                if (count > 0 && arguments.RemovedReason == CacheEntryRemovedReason.Expired)
                {
                    // The same wrapper instance is put back, so references already held by callers
                    // stay valid.
                    arguments.UpdatedCacheItem = new CacheItem(arguments.Key, item);
                    // A new policy is built so the renewed entry still reports here on its next
                    // expiry.
                    arguments.UpdatedCacheItemPolicy = this.CreateCacheItemPolicy();
                }
                else
                {
                    // Any other reason, or a count of zero, ends the entry. The wrapper is
                    // disposed here because the cache never disposes what it holds.
                    this._memoryCache.Remove(arguments.Key);
                    if (item != null)
                    {
                        item.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Build key.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <param name="userName">VSphere login.</param>
        /// <param name="password">VSphere password.</param>
        /// <returns>The cache key.</returns>
        private static string GetKey(string server, int port, string userName, string password)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}:{3}", server, port, userName, password).ToGuid(true).ToString();
        }
    }

    /// <summary>
    /// Esxserver wrapper. Invalidate esxServer in esxServerPool cache and then dispose innerEsxServer.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Spelling is correct in context.")]
    internal class EsxServerWrapper : IEsxServerInternal
    {
        /// <summary>
        /// _esxServersPool.
        /// </summary>
        private readonly EsxServersPool _esxServersPool;

        /// <summary>
        /// Inner EsxServer.
        /// </summary>
        private readonly IEsxServerInternal _esxServerInternal;

        /// <summary>
        /// Initializes a new instance of the <see cref="EsxServerWrapper"/> class.
        /// </summary>
        /// <param name="esxServersPool"> esxServersPool.</param>
        /// <param name="esxServerInternal"> EsxServerInternal.</param>
        public EsxServerWrapper(EsxServersPool esxServersPool, IEsxServerInternal esxServerInternal)
        {
            // The pool is stored so that Dispose can drop this wrapper from the cache before the
            // inner server is released.
            this._esxServersPool = esxServersPool;
            this._esxServerInternal = esxServerInternal;
            // Inner events are raised again on the wrapper with the inner server's sender. Copying
            // the handler to a local first keeps a concurrent unsubscribe from nulling it between
            // the check and the call.
            this._esxServerInternal.EsxObjectAdded += (sender, args) =>
            {
                var handler = this.EsxObjectAdded;
                if (handler != null)
                {
                    handler(sender, args);
                }
            };
            this._esxServerInternal.EsxObjectUpdated += (sender, args) =>
            {
                var handler = this.EsxObjectUpdated;
                if (handler != null)
                {
                    handler(sender, args);
                }
            };
        }

        /// <summary>
        /// Esx object added event.
        /// </summary>
        public event EventHandler<EsxObjectEventArgs> EsxObjectAdded;

        /// <summary>
        /// Esx object updated event.
        /// </summary>
        public event EventHandler<EsxObjectEventArgs> EsxObjectUpdated;

        /// <summary>
        /// Gets server name.
        /// </summary>
        public string Server
        {
            get
            {
                return this._esxServerInternal.Server;
            }
        }

        /// <summary>
        /// Gets server port.
        /// </summary>
        public int Port
        {
            get
            {
                return this._esxServerInternal.Port;
            }
        }

        /// <summary>
        /// Gets SslThumbprint.
        /// </summary>
        public string SslThumbprint
        {
            get
            {
                return this._esxServerInternal.SslThumbprint;
            }
        }

        /// <summary>
        /// Gets a value indicating whether is connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this._esxServerInternal.IsConnected;
            }
        }

        /// <summary>
        /// Gets current connection.
        /// </summary>
        public IEsxConnection Connection
        {
            get
            {
                return this._esxServerInternal.Connection;
            }
        }

        /// <summary>
        /// Gets the AllObjects.
        /// </summary>
        public IEsxObjectsDictionary<EsxObjectBase> AllObjects
        {
            get
            {
                return this._esxServerInternal.AllObjects;
            }
        }

        /// <summary>
        /// Gets the datacenters.
        /// </summary>
        public IEnumerable<IEsxDatacenter> Datacenters
        {
            get
            {
                return this._esxServerInternal.Datacenters;
            }
        }

        /// <summary>
        /// Gets the VirtualMachines.
        /// </summary>
        public IEnumerable<IEsxVirtualMachine> VirtualMachines
        {
            get
            {
                return this._esxServerInternal.VirtualMachines;
            }
        }

        /// <summary>
        /// Gets the ComputeResources.
        /// </summary>
        public IEnumerable<EsxComputeResource> ComputeResources
        {
            get
            {
                return this._esxServerInternal.ComputeResources;
            }
        }

        /// <summary>
        /// Gets the ResourcePools.
        /// </summary>
        public IEnumerable<IEsxResourcePool> ResourcePools
        {
            get
            {
                return this._esxServerInternal.ResourcePools;
            }
        }

        /// <summary>
        /// Gets the datastores.
        /// </summary>
        public IEnumerable<IEsxDatastore> Datastores
        {
            get
            {
                return this._esxServerInternal.Datastores;
            }
        }

        /// <summary>
        /// Gets the ESXi version.
        /// </summary>
        public Version EsxServerVersion
        {
            get
            {
                return this._esxServerInternal.EsxServerVersion;
            }
        }

        /// <summary>
        /// Gets or sets ServerVersionInfo.
        /// </summary>
        public EsxServerVersionInfo VersionInfo
        {
            get
            {
                return this._esxServerInternal.VersionInfo;
            }
            set
            {
                this._esxServerInternal.VersionInfo = value;
            }
        }

        /// <summary>
        /// Gets HostSystems.
        /// </summary>
        public ICollection<HostSystemInfo> HostSystems
        {
            get
            {
                return this._esxServerInternal.HostSystems;
            }
        }

        /// <summary>
        /// Gets HostNetworkInfo.
        /// </summary>
        public VimApi.HostNetworkInfo ServerNetworkInfo
        {
            get
            {
                return this._esxServerInternal.ServerNetworkInfo;
            }
        }

        /// <summary>
        /// Gets ServerConfiguration.
        /// </summary>
        public EsxServerConfiguration ServerConfiguration
        {
            get
            {
                return this._esxServerInternal.ServerConfiguration;
            }
        }

        /// <summary>
        /// Dispose instance.
        /// </summary>
        public void Dispose()
        {
            // The entry is removed from the cache first, so a lookup running at the same time
            // cannot be handed an inner server that is already disposed.
            this._esxServersPool.RemoveWithoutDispose(this);
            this._esxServerInternal.Dispose();
        }

        /// <summary>
        /// Gets esx server summary.
        /// </summary>
        /// <returns>Summary of ESX server.</returns>
        public Replay.Common.Contracts.Virtualization.ESXi.EsxServerSummary GetSummary()
        {
            return ((IEsxServer)(this._esxServerInternal)).GetSummary();
        }

        /// <summary>
        /// Gets IEsxServer from cache or create new one.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <returns>ESX server object.</returns>
        public EsxServerInfo GetInfo(string server, int port = -1)
        {
            return this._esxServerInternal.GetInfo(server, port);
        }

        /// <summary>
        /// Connects to VCenter.
        /// </summary>
        /// <param name="server">VSphere server name or ip.</param>
        /// <param name="port">VSphere server port.</param>
        /// <param name="userName">VSphere login.</param>
        /// <param name="password">VSphere password.</param>
        public void Connect(string server, int port, string userName, string password)
        {
            this._esxServerInternal.Connect(server, port, userName, password);
        }

        /// <summary>
        /// Queries VCenter.
        /// </summary>
        /// <param name="serviceAction">VSphere service action.</param>
        public void Query(Action<VimApi.VimService> serviceAction)
        {
            this._esxServerInternal.Query(serviceAction);
        }

        /// <summary>
        /// Queries VCenter.
        /// </summary>
        /// <param name="serviceAction">VSphere service action.</param>
        /// <typeparam name="T">Query result</typeparam>
        /// <returns>T result.</returns>
        public T Query<T>(Func<VimApi.VimService, T> serviceAction)
        {
            return this._esxServerInternal.Query(serviceAction);
        }

        /// <summary>
        ///  Refresh() all internal objects cached.
        /// </summary>
        public void Refresh()
        {
            this._esxServerInternal.Refresh();
        }

        /// <summary>
        /// Creates virtual machine.
        /// </summary>
        /// <param name="location">VirtualMachine location.</param>
        /// <param name="parameters">VirtualMachine parameters.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Created virtual machine.</returns>
        public IEsxVirtualMachine CreateVM(Common.Contracts.Virtualization.ESXi.EsxVirtualMachineLocation location, Common.Contracts.Virtualization.VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            return _esxServerInternal.CreateVM(location, parameters, cancellationToken);
        }

        /// <summary>
        /// Updates virtual machine.
        /// </summary>
        /// <param name="machine">Virtual machine object.</param>
        /// <param name="parameters">VirtualMachine parameters.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Updates virtual machine.</returns>
        public IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, Common.Contracts.Virtualization.VirtualMachineParameters parameters, CancellationToken cancellationToken)
        {
            return _esxServerInternal.UpdateVM(machine, parameters, cancellationToken);
        }

        /// <summary>
        /// Finds virtual machine by path and name.
        /// </summary>
        /// <param name="location">VirtualMachine location.</param>
        /// <param name="searchInAllResourcePools">flag to search in all ResourcePools.</param>
        /// <returns>Internal virtual machine representation.</returns>
        public IEsxVirtualMachine FindVM(Common.Contracts.Virtualization.ESXi.EsxVirtualMachineLocation location, bool searchInAllResourcePools = true)
        {
            return this._esxServerInternal.FindVM(location, searchInAllResourcePools);
        }

        /// <summary>
        /// Validates EsxVirtualMachineLocation.
        /// This method called from service layer and must be able throw serialized ValidationFaults.
        /// </summary>
        /// <param name="location">VirtualMachine location.</param>
        public void ValidateEsxVirtualMachineLocation(Common.Contracts.Virtualization.ESXi.EsxVirtualMachineLocation location)
        {
            this._esxServerInternal.ValidateEsxVirtualMachineLocation(location);
        }

        /// <summary>
        /// Deletes virtual machine.
        /// </summary>
        /// <param name="machine">Virtual machine.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken)
        {
            this._esxServerInternal.DeleteVM(machine, cancellationToken);
        }

        /// <summary>
        /// Else can throw FileNotFoundException in case if it can not find datastore or some parent folder.
        /// </summary>
        /// <param name="location">The location</param>
        /// <returns>True if machine exists</returns>
        public bool VMExists(Common.Contracts.Virtualization.ESXi.EsxVirtualMachineLocation location)
        {
            return this._esxServerInternal.VMExists(location);
        }

        /// <summary>
        /// Finds the ESX host.
        /// </summary>
        /// <param name="hostNameOrAddress">hostNameOrAddress.</param>
        /// <returns>IEsxHostSystem.</returns>
        public IEsxHostSystem FindHostSystem(string hostNameOrAddress)
        {
            return this._esxServerInternal.FindHostSystem(hostNameOrAddress);
        }

        /// <summary>
        /// Wrapper for internal PropertyCollector.
        /// </summary>
        /// <param name="collector">The collector.</param>
        /// <param name="objRef">The object reference.</param>
        /// <param name="properties">The properties names.</param>
        /// <returns>Collected properties.</returns>
        public VimApi.ObjectContent[] GetObjectProperties(VimApi.ManagedObjectReference collector, VimApi.ManagedObjectReference objRef, string[] properties)
        {
            return this._esxServerInternal.GetObjectProperties(collector, objRef, properties);
        }

        /// <summary>
        /// Gets the dynamic property.
        /// </summary>
        /// <param name="morRef">The object reference.</param>
        /// <param name="propertyName">The name of property.</param>
        /// <returns>
        /// Property value.
        /// </returns>
        public object GetDynamicProperty(VimApi.ManagedObjectReference morRef, string propertyName)
        {
            return this._esxServerInternal.GetDynamicProperty(morRef, propertyName);
        }

        /// <summary>
        /// Waits the recent tasks.
        /// </summary>
        /// <param name="entityReference">The entity reference.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void WaitForRunningTasks(VimApi.ManagedObjectReference entityReference, CancellationToken cancellationToken)
        {
            this._esxServerInternal.WaitForRunningTasks(entityReference, cancellationToken);
        }

        /// <summary>
        /// Wait while task is finished..
        /// </summary>
        /// <param name="task">Task object</param>
        /// <param name="callback">progress callback</param>
        public void WaitForTaskCompletion(VimApi.ManagedObjectReference task, Action<int, int> callback = null)
        {
            this._esxServerInternal.WaitForTaskCompletion(task, callback);
        }

        /// <summary>
        /// Wait while task is finished.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="System.AggregateException">Exception during task execution.</exception>
        public void WaitForTaskCompletion(VimApi.ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken)
        {
            this._esxServerInternal.WaitForTaskCompletion(task, callback, cancellationToken);
        }

        /// <summary>
        /// Gets the virtual machine summaries.
        /// </summary>
        /// <param name="parentIds">The parent ids.</param>
        /// <param name="isAvailableOnly">Return Available only.</param>
        /// <returns>EsxVirtualMachineSummary collection.</returns>
        public IEnumerable<Common.Contracts.Virtualization.ESXi.EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly)
        {
            return this._esxServerInternal.GetVirtualMachineSummaries(parentIds, isAvailableOnly);
        }

        /// <summary>
        /// Gets the esx object children.
        /// </summary>
        /// <param name="parentObjectId">The container/datacenter id/objectName.</param>
        /// <param name="viewKind">The viewKind MachineView/HostSystemView/DataStoreView.</param>
        /// <returns>The collection of children/leaf objects.</returns>
        public IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind)
        {
            return this._esxServerInternal.GetEsxObjectChildren(parentObjectId, viewKind);
        }

        /// <summary>
        /// Gets the esx object URI.
        /// </summary>
        /// <param name="esxObject">The esx object.</param>
        /// <returns>The URI of the esx object. https://localhost/location.</returns>
        /// <exception cref="System.InvalidOperationException">If object not found.</exception>
        public Uri GetEsxObjectUri(IEsxObject esxObject)
        {
            return this._esxServerInternal.GetEsxObjectUri(esxObject);
        }

        /// <summary>
        /// Answers the virtual machine question.
        /// </summary>
        /// <param name="virtualMachine">The virtual machine.</param>
        /// <param name="questionId">The question id.</param>
        /// <param name="answer">The answer.</param>
        public void AnswerQuestion(VimApi.ManagedObjectReference virtualMachine, string questionId, string answer)
        {
            this._esxServerInternal.AnswerQuestion(virtualMachine, questionId, answer);
        }

        /// <summary>
        /// Sets the cached value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void SetCachedValue(string key, object value)
        {
            this._esxServerInternal.SetCachedValue(key, value);
        }

        /// <summary>
        /// Gets the cached value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Cached value.</returns>
        public object GetCachedValue(string key)
        {
            return this._esxServerInternal.GetCachedValue(key);
        }

        /// <summary>
        /// Removes the cached value.
        /// </summary>
        /// <param name="key">The key.</param>
        public void RemoveCachedValue(string key)
        {
            this._esxServerInternal.RemoveCachedValue(key);
        }

        /// <summary>
        /// Returns true if value cached.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Returns true if value cached.</returns>
        public bool IsCacheContains(string key)
        {
            return this._esxServerInternal.IsCacheContains(key);
        }

        /// <summary>
        /// Detaches the disks.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken)
        {
            this._esxServerInternal.DetachRemainingVirtualDisksFromCurrentVirtualMachine(cancellationToken);
        }

        /// <summary>
        /// Gets DataStore files search list.
        /// </summary>
        /// <param name="datacenterId">The datacenter.</param>
        /// <param name="computerResourceId">The computer resource.</param>
        /// <param name="dataStoreId">The data store.</param>
        /// <param name="path">The relative path.</param>
        /// <param name="patterns">File patterns.</param>
        /// <returns>IEnumerable.</returns>
        public IEnumerable<EsxFileLocation> QueryDataStoreFiles(
            string datacenterId,
            string computerResourceId,
            string dataStoreId,
            string path,
            string[] patterns)
        {
            return this._esxServerInternal.QueryDataStoreFiles(datacenterId, computerResourceId, dataStoreId, path, patterns);
        }
    }
}
