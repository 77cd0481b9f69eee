/*
 * Keeps one MongoDB client for the Replay Core's event, job-info and core-state records, and hands
 * callers a typed collection for each record type under a reader/writer lock. A connection test
 * (starting the local Mongo service on demand, probing the port, then pinging) sets a shared
 * connected flag. Each collection access checks that flag first. Failed tests and failed
 * operations clear the flag and arm a timer that repeats the test every retry period until one
 * succeeds. The client and the record indexes are built when the connection settings are first
 * applied or change, or lazily on first access. Disposing cancels pending work and stops the local
 * Mongo service.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Storage;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.PersistCoreState;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage.UserManagement;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// Storage service configured through DatabaseStorageConfiguration. It is reached both as the
    /// generic database storage contract and as the Mongo-specific one.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's bad")]
    public class MongoDatabaseStorageService : ConfigurableService<DatabaseStorageConfiguration>, IDatabaseStorageService, IMongoDatabaseStorageService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        public const string ServiceConfigurationName = "DatabaseStorageService";

        // Error codes for MongoCommandException
        private const int OutOfDiskSpaceErrorCode = 14031;
        /// <summary>
        /// Both assertion codes are mapped to the same out-of-disk-space message in
        /// TestConnectionInternal.
        /// </summary>
        private const int CannotMapFileMemoryErrorCode = 10085;

        /// <summary>
        /// Supplies the default storage database name used by CreateDefaultConfiguration.
        /// </summary>
        private readonly IMongoNamingSupply _mongoNamingSupply;
        /// <summary>
        /// Controls the local Mongo service: it is started on demand during connection tests,
        /// stopped on dispose, and its crash flag decides whether indexes are dropped when the
        /// first client is created.
        /// </summary>
        private readonly IMongoServiceController _mongoServiceController;
        /// <summary>
        /// Source of the internal client credentials that make up the default connection settings.
        /// </summary>
        private readonly IMongoUserAccountsManager _mongoUserAccountsManager;
        /// <summary>
        /// Public WithRecords calls hold the upgradeable read mode. That mode can be upgraded to
        /// the write lock on the same thread, which lets GetCollection build the client lazily
        /// inside such a call. Only one thread may hold upgradeable mode at a time, so those calls
        /// run one after another. Dispose sets this field to null.
        /// </summary>
        private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Stays null until CreateMongoClientAndInitIndices runs. It is replaced, not rebuilt in
        /// place, when the connection settings change.
        /// </summary>
        private MongoClient _mongoClient;
        /// <summary>
        /// Set to true only by a successful TestCurrentConnection, and cleared by any failed test
        /// or failed collection operation. While it is false, GetCollection refuses to hand out
        /// collections.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// The settings the current _testConnectionTask was made for. Comparing against them tells
        /// TestCurrentConnection when to start a fresh task object.
        /// </summary>
        private DatabaseServerConnectionSettings _testConnectionTaskSettings;
        private SingletonTask<bool> _testConnectionTask = new SingletonTask<bool>();
        /// <summary>
        /// Its token is passed to the ping and to every index create or drop call, and is cancelled
        /// at the start of Dispose.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Created disabled, with both the due time and the period infinite. TestCurrentConnection
        /// and WithRecordsInternal switch it on or off to schedule connection retries.
        /// </summary>
        private readonly Timer _testConnectionTimer;

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Timer callback should not throw any type of exception.")]
        public MongoDatabaseStorageService(IConfigurationService configurationService, IMongoServiceController mongoServiceController, IMongoNamingSupply mongoNamingSupply, IMongoUserAccountsManager mongoUserAccountsManager)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _mongoNamingSupply = mongoNamingSupply;
            _mongoUserAccountsManager = mongoUserAccountsManager;
            this._mongoServiceController = mongoServiceController;
            // The callback runs on a timer thread, so it logs every exception instead of letting
            // it escape. By the time an exception arrives here, TestCurrentConnection has already
            // re-armed the timer in its finally block, so the next attempt is scheduled
            // regardless.
            _testConnectionTimer = new Timer(o =>
                {
                    try
                    {
                        TestCurrentConnection();
                    }
                    catch (Exception e)
                    {
                        var message = SafeFormatter.Format(CultureInfo.InvariantCulture, "Test current connection to Mongo database is failed. We will try one more time after {0} sec.", CurrentConfiguration.RetrySetupConnectionPeriod.TotalSeconds);
                        _logger.ErrorException(e, message);
                    }
                },
                null,
                TimeSpan.FromMilliseconds(Timeout.Infinite), TimeSpan.FromMilliseconds(Timeout.Infinite));
        }

        ~MongoDatabaseStorageService()
        {
            // Runs the same cleanup path as an explicit dispose, with disposing set to false.
            Dispose(false);
        }

        /// <summary>
        /// Gets the cancellation token which will be invoked when the service will be disposed.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get { return _cancellationTokenSource.Token; }
        }

        public DatabaseStorageConfiguration GetDefaultConfiguration()
        {
            // Builds a fresh default from the controller and accounts manager each time; the
            // stored configuration is left unchanged.
            ThrowIfDisposed();

            return CreateDefaultConfiguration();
        }

        /// <summary>
        ///     Tests connection to the mongo database
        /// </summary>
        public void TestConnection()
        {
            // Tests the settings stored on disk, not CurrentConfiguration. It does not touch
            // _connected or the retry timer; only TestCurrentConnection does that.
            TestConnection(ReadConfiguration().ConnectionSettings);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw any exceptions here, it's a test method")]
        public void TestConnection(DatabaseServerConnectionSettings connectionSettings)
        {
            // Failures surface as StorageConnectionException for socket errors and for
            // AggregateException-wrapped driver errors. Any other exception type propagates as is.
            // A successful test does not mark the service connected.
            TestConnectionInternal(connectionSettings);
        }

        public void WithRecords<T>(Action<IMongoCollection<T>> operation)
        {
            // Throws once disposed, before the lock is touched, because Dispose disposes and nulls
            // the lock.
            ThrowIfDisposed();

            _lock.EnterUpgradeableReadLock();
            try
            {
                WithRecordsInternal(operation);
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Same locking as the Action overload, but returns the operation's result. If the
        /// operation returns a Task, only exceptions thrown synchronously are turned into
        /// connection failures.
        /// </summary>
        public TResult WithRecords<T, TResult>(Func<IMongoCollection<T>, TResult> operation)
        {
            ThrowIfDisposed();

            _lock.EnterUpgradeableReadLock();
            try
            {
                return WithRecordsInternal(operation);
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// After reading configuration this will recreate default credentials if default service is used.
        /// This will allow us to delegate user management to the mongo.
        /// </summary>
        public override void Initialize()
        {
            // The base class reads the configuration first, so CurrentConfiguration is populated
            // before the comparison below.
            base.Initialize();

            // clone the configuration to not to change the current configuration
            var configuration = base.CurrentConfiguration.Clone();
            var connectionSettings = configuration.ConnectionSettings;
            // Recomputed from the accounts manager, so the default password reflects the current
            // internal credentials rather than the ones saved earlier.
            var defaultConfiguration = CreateDefaultConfiguration();
            var defaultConnectionSettings = defaultConfiguration.ConnectionSettings;

            // if we communicate with localhost and password isn't equal to default and
            // user names are equal
            if (NetworkHelper.IsLocalHostStatic(connectionSettings.HostName) &&
                connectionSettings.UserName == defaultConnectionSettings.UserName &&
                connectionSettings.Password != defaultConnectionSettings.Password)
            {
                // first time created the configuration or user doesn't touch connection settings.
                // We have to recreate password and other default credentials
                configuration.ConnectionSettings.UserName = defaultConnectionSettings.UserName;
                configuration.ConnectionSettings.Password = defaultConnectionSettings.Password;

                // Persists the corrected credentials only when all three conditions hold. Example:
                // host is the local machine, the saved user name equals the default one, and the
                // saved password differs from the default, so the default password is written
                // back. Any remote host is left as saved.
                WriteConfiguration(configuration);
            }
        }

        protected override void CheckConfigurationIsValid(DatabaseStorageConfiguration config)
        {
            base.CheckConfigurationIsValid(config);

            // Only an exact zero is rejected for these three durations.
            if (config.RetentionPeriod == TimeSpan.Zero)
            {
                throw new ArgumentException("Retention period must be specified");
            }

            if (config.RetrySetupConnectionPeriod == TimeSpan.Zero)
            {
                throw new ArgumentException("Retry setup connection period must be specified");
            }

            if (config.ConnectionTimeout == TimeSpan.Zero)
            {
                throw new ArgumentException("Connection timeout must be specified");
            }

            var connectionSettings = config.ConnectionSettings;

            // Checked before the whitespace test, which would throw on a null name.
            if (string.IsNullOrEmpty(connectionSettings.DatabaseName))
            {
                throw new ArgumentException("Database name must be specified");
            }

            // An empty or null authentication database name is allowed; only a non-empty one is
            // checked for whitespace. Example: "replay db" is rejected, while "replay" with a null
            // authentication database passes.
            if (connectionSettings.DatabaseName.Any(Char.IsWhiteSpace) || 
                (!string.IsNullOrEmpty(connectionSettings.AuthenticationDatabaseName) &&
                connectionSettings.AuthenticationDatabaseName.Any(Char.IsWhiteSpace)))
            {
                throw new ArgumentException("Database name must not contain whitespaces");
            }

            // The minimum must be at least 1 for the maximum pool size and at least 0 for the
            // minimum pool size. The two sizes are not compared with each other.
            if (connectionSettings.MaxConnectionPoolSize < 1)
            {
                throw new ArgumentException(StorageLocalization.MaximumConnectionPoolSizeOutOfRange);
            }

            if (connectionSettings.MinConnectionPoolSize < 0)
            {
                throw new ArgumentException(StorageLocalization.MinimumConnectionPoolSizeOutOfRange);
            }

            const ushort MaxPortNumber = 65535;
            // Accepts ports 1 through 65535. Example: 0 and 70000 throw, 27017 passes.
            if (connectionSettings.Port < 1 || connectionSettings.Port > MaxPortNumber)
            {
                throw new ArgumentException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.PortNumberOutOfRange, 65536u));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Service initialization should not fail")]
        protected override void ApplyConfiguration(DatabaseStorageConfiguration oldConfiguration, DatabaseStorageConfiguration newConfiguration)
        {
            try
            {
                // A null old configuration means this is the first apply. After that, only a
                // change to the connection settings rebuilds the client; changing the retention
                // period or other values alone does not.
                if (oldConfiguration == null || !Equals(oldConfiguration.ConnectionSettings, newConfiguration.ConnectionSettings))
                {
                    // If the test throws, the client is not created here. The retry timer is
                    // already armed, and once a later test succeeds, GetCollection creates the
                    // client lazily.
                    TestCurrentConnection();

                    // On a settings change _mongoClient is not null, so the new client is built
                    // without dropping indexes. Indexes are still ensured against the new
                    // settings.
                    CreateMongoClientAndInitIndices(newConfiguration.ConnectionSettings, newConfiguration.ConnectionTimeout);
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and swallowed, so applying a configuration never fails
                // the service.
                _logger.ErrorException(e, "Failed to initialize mongo storage service");
            }
        }

        protected override DatabaseStorageConfiguration CreateDefaultConfiguration()
        {
            // Host name and pool sizes are not set here and keep the
            // DatabaseServerConnectionSettings defaults. Only port, database and credentials are
            // filled.
            var credentials = _mongoUserAccountsManager.ReadCredentialsConfiguration().InternalClientCredentials;

            var connectionSettings = new DatabaseServerConnectionSettings
            {
                Port = _mongoServiceController.ReadConfiguration().LocalPort,
                DatabaseName = _mongoNamingSupply.DefaultStorageDatabaseName,
                UserName = credentials.UserName,
                Password = credentials.Password,
                AuthenticationDatabaseName = credentials.Database
            };

            return new DatabaseStorageConfiguration
            {
                ConnectionSettings = connectionSettings
            };
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose should never throw")]
        protected override void Dispose(bool disposing)
        {
            // Cancelled first so that pings and index operations that observe CancellationToken
            // can stop before the service is stopped.
            _cancellationTokenSource.Cancel();

            // Taking upgradeable mode waits for any WithRecords call that already holds it to
            // finish before the Mongo service is stopped.
            _lock.EnterUpgradeableReadLock();
            try
            {              
                try
                {
                    // A failure to stop the service is logged, so the remaining cleanup still
                    // runs.
                    _mongoServiceController.StopService();
                }
                catch (Exception e)
                {
                    _logger.ErrorException(e, "Error occurred while disposing: Failed to stop default mongo service");
                }
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }

            if (_lock != null)
            {
                // Nulled after disposing. Any later code that reaches _lock sees null, while
                // ThrowIfDisposed guards the public entry points.
                _lock.Dispose();
                _lock = null;
            }

            if (_testConnectionTimer != null)
            {
                _testConnectionTimer.Dispose();
            }

            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
            }

            // The base cleanup runs last, after the lock, timer and token source are released.
            base.Dispose(disposing);
        }

        private void CreateMongoClientAndInitIndices(DatabaseServerConnectionSettings connectionSettings, TimeSpan connectionTimeout)
        {
            // The write lock can be entered from a thread that holds upgradeable read mode, such
            // as GetCollection running inside WithRecords, or from a thread with no lock, such as
            // ApplyConfiguration.
            _lock.EnterWriteLock();

            // Check whether we init mongo client for the first time
            var init = _mongoClient == null;
            try
            {
                // _mongoClient must be assigned before DropIndexes. DropIndexes goes through
                // GetCollection, which would otherwise try to create the client again and re-enter
                // the write lock on the same thread.
                // The stores' queries are written for the driver's first LINQ provider, which runs the
                // projections it can't send to the server (a method of the Core) on the client.
                var settings = MongoClientSettings.FromUrl(MongoServiceHelper.ComposeConnectionString(connectionSettings, connectionTimeout));
                // Selects that first LINQ provider explicitly on the client settings.
                settings.LinqProvider = MongoDB.Driver.Linq.LinqProvider.V2;
                _mongoClient = new MongoClient(settings);

                // Indexes are dropped only when the very first client is created and the
                // controller reports that the service crashed. A failed drop surfaces from
                // Task.WaitAll as an AggregateException and skips EnsureIndices.
                if (init && _mongoServiceController.HasCrashed)
                {
                    DropIndexes();
                }                
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // ensure indices
            EnsureIndices();
        }

        private void TestCurrentConnection()
        {
            // Reads CurrentConfiguration, unlike the parameterless TestConnection, which reads the
            // stored configuration.
            var connectionSettings = CurrentConfiguration.ConnectionSettings;

            // Update singleton task if needed:
            // if previous task was created to test another configuration
            if (!connectionSettings.Equals(_testConnectionTaskSettings))
            {
                // create new singleton task.
                _testConnectionTaskSettings = connectionSettings;
                // A new task object is made whenever the settings under test differ from the
                // previous ones, so tests for different settings never share one task object.
                _testConnectionTask = new SingletonTask<bool>();
            }

            // create task for testing connection to the currently configured server
            try
            {
                // execute this method in singleton way
                _connected = _testConnectionTask.Execute(() => TestConnectionInternal(connectionSettings), CancellationToken.None);
            }
            catch (Exception)
            {
                // _connected is cleared before the finally block runs, so the finally block always
                // re-arms the retry timer on failure.
                _connected = false;
                throw;
            }
            finally
            {
                // TestConnectionInternal returns true or throws, so reaching the finally block
                // with true means the test passed and the retry timer is stopped.
                if (_connected)
                {
                    // Successfully connect to the db - stop timer
                    _testConnectionTimer.Change(TimeSpan.FromMilliseconds(Timeout.Infinite), TimeSpan.FromMilliseconds(Timeout.Infinite));
                }
                else
                {
                    // Failed to connect to the db - start timer to try to connect in specified time period.
                    _testConnectionTimer.Change(CurrentConfiguration.RetrySetupConnectionPeriod, CurrentConfiguration.RetrySetupConnectionPeriod);
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "It's ok")]
        private bool TestConnectionInternal(DatabaseServerConnectionSettings connectionSettings)
        {
            try
            {
                // Check the local mongo service is running. We don't want to throw the exception if something is wrong with it.
                // We will check that it might be accessed during check on other operations. 
                if (NetworkHelper.IsLocalHostStatic(connectionSettings.HostName))
                {
                    try
                    {
                        // The local service is started without waiting for it and only on demand.
                        // If the service is not up yet, the port probe below fails and the usual
                        // retry path takes over.
                        if (!this._mongoServiceController.IsServiceRunning)
                        {
                            _mongoServiceController.StartService(waitForOperationComplete:false, onlyInDemand:true);
                        }
                    }
                    catch (MongoServiceControlException e)
                    {
                        // Logged only at trace level; the port check that follows still decides
                        // whether the test fails.
                        _logger.TraceException(e, "Attempt to start service when system is shutdown");
                    }
                }

                // Check that specified port can be accessed at the specified host
                NetworkHelper.CheckHostAddress(connectionSettings.HostName, connectionSettings.Port);
                // Check that we can connect to mongo database
                CheckMongoConnection(connectionSettings);

            }
            catch (SocketException ex)
            {
                // The localized text becomes the exception message, while the log gets an
                // invariant-culture version of the same facts.
                var message = SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.CannotAccessSpecifiedPortAtTheAddress, connectionSettings.Port, connectionSettings.HostName);
                var logMessage = SafeFormatter.Format(CultureInfo.InvariantCulture, "Specified port '{0}' cannot be accessed at the specified host '{1}'.", connectionSettings.Port, connectionSettings.HostName);
                _logger.ErrorException(ex, logMessage);

                throw new StorageConnectionException(message, ex);
            }
            catch (AggregateException aggException)
            {
                // Only the first inner exception is examined. Inner exceptions of any other type
                // keep the generic message built just below, which includes the inner exception's
                // own text.
                var innerException = aggException.InnerException;
                var message = SafeFormatter.Format(
                    StorageLocalization.Culture,
                    StorageLocalization.DatabaseServerConnectionTestFailed,
                    innerException.Message);

                if (innerException is MongoAuthenticationException)
                {
                    message = StorageLocalization.DatabaseAuthenticationFailed;
                }
                else if (innerException is MongoConnectionException || innerException is SocketException )
                {
                    // For connection and socket failures, the message is a multi-line list of
                    // possible causes, each on its own line.
                    message = string.Concat(
                        StorageLocalization.DatabaseServerConnectionFailed, Environment.NewLine,
                        StorageLocalization.ErrorCouldBeCausedByOneOfFollowing, Environment.NewLine,
                        StorageLocalization.HostNameOrIpWrongOrRemoteCompOff, Environment.NewLine,
                        StorageLocalization.TheRemoteComputerBlockedByFirewall, Environment.NewLine,
                        StorageLocalization.MongoServiceIsDisabled, Environment.NewLine);
                }
                else if (innerException is MongoCommandException)
                {
                    var mongoCommandException = (MongoCommandException)innerException;

                    var assertionCode = 0;
                    // A missing Result, or a Result without an assertionCode field, leaves the
                    // code at 0, which takes the generic message. Example: a Result carrying
                    // assertionCode equal to OutOfDiskSpaceErrorCode yields the out-of-disk-space
                    // message.
                    if (mongoCommandException.Result != null && mongoCommandException.Result.Contains("assertionCode"))
                    {
                        var assertionCodeValue = mongoCommandException.Result["assertionCode"];
                        assertionCode = assertionCodeValue.AsInt32;
                    }

                    if (assertionCode == OutOfDiskSpaceErrorCode || assertionCode == CannotMapFileMemoryErrorCode)
                    {
                        message = StorageLocalization.MongoServiceOutOfDiskSpace;
                    }
                    else
                    {
                        message = StorageLocalization.DatabaseServerConnectionTestFailed;
                    }
                }

                _logger.TraceException(innerException, message);
                // The chosen message is passed through the formatter again with no arguments
                // before it is wrapped.
                throw new StorageConnectionException(SafeFormatter.Format(StorageLocalization.Culture, message), innerException);
            }

            return true;
        }

        private void CheckMongoConnection(DatabaseServerConnectionSettings connectionSettings)
        {
            var mongoShell = new MongoShell(connectionSettings);
            // Pings with the service's own token, so Dispose can cancel a ping that is still
            // running.
            mongoShell.PingMongo(CancellationToken);
        }

        private IMongoCollection<T> GetCollection<T>()
        {
            // Checked before anything else, so no client is created and no database is contacted
            // until a connection test has succeeded.
            if (!_connected)
            {
                throw new StorageConnectionException(StorageLocalization.AssumeTheMongoDatabaseIsStillUnavailable);
            }
            if (_mongoClient == null)
            {
                // Lazy creation path. Entering the write lock here works when the caller holds
                // upgradeable read mode, as in WithRecords, or no lock at all.
                CreateMongoClientAndInitIndices(CurrentConfiguration.ConnectionSettings, CurrentConfiguration.ConnectionTimeout);
            }

            // The database name is read on every call, so after a settings change collections come
            // from the newly configured database.
            return _mongoClient
                .GetDatabase(CurrentConfiguration.ConnectionSettings.DatabaseName)
                .GetCollection<T>(GetCollectionName<T>());
        }

        private static string GetCollectionName<T>()
        {
            // Only the three record types have fixed collection names. Example: JobInfoRecord maps
            // to "JobInfoRecords" inside the configured database.
            if (typeof(T) == typeof(EventRecord))
            {
                return "EventRecords";
            }

            if (typeof(T) == typeof(JobInfoRecord))
            {
                return "JobInfoRecords";
            }

            if (typeof(T) == typeof(CoreStateInfoRecord))
            {
                return "CoreStateInfoRecords";
            }

            // Any other type is logged and rejected with InvalidOperationException.
            // WithRecordsInternal then wraps that exception in StorageConnectionException and
            // marks the connection lost.
            var msg = SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.FailedToFindCollectionNameForTheRecordType, typeof(T).Name);
            var exception = new InvalidOperationException(msg);
            _logger.ErrorException(exception, "Operation upon Mongo collection has failed");
            throw exception;
        }

        private void DropIndexes()
        {
            _logger.Debug("It looks like Mongo Service previously was stopped incorrectly. Rebuilding indexes.");

            // All three drops are started before waiting on any of them, so they run concurrently.
            var tasks = new List<Task>
            {
                DropAllIndexesAsync<EventRecord>(),
                DropAllIndexesAsync<JobInfoRecord>(),
                DropAllIndexesAsync<CoreStateInfoRecord>()
            };

            // Blocks until every drop has finished. If any drop faulted, WaitAll throws an
            // AggregateException holding all the failures.
            Task.WaitAll(tasks.ToArray());
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "the mongo driver can throw an exception")]
        private Task DropAllIndexesAsync<T>()
        {
            Task resultingTask;
            try
            {
                // Goes through WithRecordsInternal and not WithRecords, because the caller already
                // holds the write lock.
                resultingTask = WithRecordsInternal<T, Task>(e => e.Indexes.DropAllAsync(CancellationToken));
            }
            catch (Exception ex)
            {
                // A synchronous failure becomes a faulted task. The caller's task list is then
                // always complete, and every error is reported together through Task.WaitAll.
                var completion = new TaskCompletionSource<object>();
                completion.SetException(ex);
                resultingTask = completion.Task;
            }

            return resultingTask;
        }

        private void EnsureIndices()
        {
            var tasks = new List<Task>();

            // All index creations for the three record types are started before waiting, and any
            // failure surfaces as one AggregateException.
            tasks.AddRange(EnsureEventIndices());
            tasks.AddRange(EnsureJobInfoIndices());
            tasks.AddRange(EnsureCoreStateInfoIndices());

            Task.WaitAll(tasks.ToArray());
        }

        private IEnumerable<Task> EnsureEventIndices()
        {
            var tasks = new List<Task>();

            // The flag picks the direction: true means ascending, false means descending. Event
            // timestamps are indexed descending.
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.UtcTimestamp, false));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.CoreId, true));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.JobId, true));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.RepositoryId, true));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.RemoteMasterCoreId, true));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.RemoteSlaveCoreId, true));
            tasks.Add(CreateIndexAsync<EventRecord>(record => record.EventTypeName, true));
            // Compound index on hash, then timestamp, both ascending. It goes through the
            // key-definition overload because the single-field helper builds only one key.
            tasks.Add(
                CreateIndexAsync<EventRecord>(
                    Builders<EventRecord>.IndexKeys.Ascending(record => record.Base64Hash).Ascending(record => record.UtcTimestamp)));
            return tasks;
        }

        private IEnumerable<Task> EnsureJobInfoIndices()
        {
            var tasks = new List<Task>();

            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.CoreId, true));
            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.JobId, true));
            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.JobKind, true));
            // The three job time fields are indexed descending; the identifying fields above are
            // ascending.
            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.EndTime, false));
            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.StartTime, false));
            tasks.Add(CreateIndexAsync<JobInfoRecord>(record => record.CreationTime, false));

            return tasks;
        }

        private IEnumerable<Task> EnsureCoreStateInfoIndices()
        {
            var tasks = new List<Task>();

            tasks.Add(CreateIndexAsync<CoreStateInfoRecord>(record => record.CoreId, true));
            // Both core-state keys are ascending, unlike the descending timestamp index on event
            // records.
            tasks.Add(CreateIndexAsync<CoreStateInfoRecord>(record => record.UtcTimestamp, true));

            return tasks;
        }

        private Task CreateIndexAsync<T>(Expression<Func<T, object>> func, bool ascending)
        {
            // Example: the arguments (record => record.EndTime, false) produce a descending
            // single-key definition on EndTime.
            return CreateIndexAsync(ascending ? Builders<T>.IndexKeys.Ascending(func) : Builders<T>.IndexKeys.Descending(func));
        }

        [SuppressMessage(
            "Microsoft.Design",
            "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "the mongo driver can throw an exception")]
        private Task CreateIndexAsync<T>(IndexKeysDefinition<T> keysDefinition)
        {
            Task resultingTask;
            try
            {
                // Index options are passed as null, so the driver defaults apply. Only synchronous
                // failures are caught below; errors raised inside the returned task show up when
                // it is awaited.
                resultingTask = WithRecordsInternal<T, Task>(e => e.Indexes.CreateOneAsync(keysDefinition, null, CancellationToken));
            }
            catch (Exception ex)
            {
                var completion = new TaskCompletionSource<object>();
                completion.SetException(ex);
                resultingTask = completion.Task;
            }

            return resultingTask;
        }

        private void WithRecordsInternal<T>(Action<IMongoCollection<T>> operation)
        {
            Func<IMongoCollection<T>, bool> onExecute = x =>
                {
                    // Adapts the Action overload to the Func overload by returning a dummy true,
                    // so both share the same retry and failure handling.
                    operation.Invoke(GetCollection<T>());
                    return true;
                };

            WithRecordsInternal(onExecute);
        }

        private TResult WithRecordsInternal<T, TResult>(Func<IMongoCollection<T>, TResult> operation)
        {
            try
            {
                try
                {
                    // An IOException causes exactly one retry with a collection fetched again. A
                    // second IOException falls through to the outer handler.
                    return operation.Invoke(GetCollection<T>());
                }
                catch (IOException)
                {
                    return operation.Invoke(GetCollection<T>());
                }
            }
            catch (Exception exception)
            {
                _connected = false;
                // The timer is due immediately and then repeats every retry period, so a
                // reconnection test starts at once after a failed operation.
                _testConnectionTimer.Change(TimeSpan.Zero, CurrentConfiguration.RetrySetupConnectionPeriod);

                // StorageConnectionException is rethrown as is, so exceptions are never wrapped
                // twice. Any other exception is logged at trace level and wrapped with its own
                // message.
                if (exception is StorageConnectionException)
                {
                    throw;
                }

                _logger.TraceException(exception, exception.Message);
                throw new StorageConnectionException(exception.Message, exception);
            }
        }
    }
}
