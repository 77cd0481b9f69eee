/*
 * Opens Exchange database files for mailbox restore by starting one helper host process per
 * database and talking to it over its own named-pipe WCF channel, while restore sessions run in
 * separate MAPI restore server processes. Open databases live in _databaseClients and sessions in
 * _restoreSessions, each guarded by its own lock. Browse and search calls find a database's client
 * by id and route through InvokeActionInMailboxRestoreHost, which turns host faults back into
 * local exceptions. A database must be opened, and so added to the list, before any browse, search
 * or restore call names it; the private CloseDatabase undoes the host process, the list entry and
 * any mounted recovery-point volumes. A restore runs as a background loop over the databases,
 * polling each host and folding its counts into one shared status object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MailboxRestore.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Utilities.ProcessRunner;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.MailboxRestore.Restore;
using Replay.Core.Contracts.MailboxRestore.Search;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using DllFile = Replay.Core.Contracts.MailboxRestore.ExchangeDllFile;
using DllFileCollection = Replay.Core.Contracts.MailboxRestore.ExchangeDllFileCollection;
using EdbFileVersion = MailboxRestore.Contracts.Common.EdbFileVersion;
using EventDefinitions = Replay.Core.Contracts.Events.EventDefinitions;
using MrDatabaseFactory = MailboxRestore.Contracts.Exchange.IDatabaseFactory;
using MrDllFile = MailboxRestore.Contracts.Common.RequiredDll;
using MrDllService = MailboxRestore.Implementation.Common.RequiredDllService;
using RestoreServerRunner = MailboxRestore.Implementation.Restore.RestoreServerRunner;
using SrMailboxRestoreSettings = MailboxRestore.Contracts.Settings.IMrSettings;
using SrMapiProfile = MailboxRestore.Contracts.Restore.MapiProfile;
using SrRestoreServerInstance = MailboxRestore.Contracts.Restore.RestoreServerInstance;
using SrRestoreService = MailboxRestore.Implementation.Restore.RestoreService;

namespace Replay.Core.Implementation.MailboxRestore
{
    /// <summary>
    /// Provides a set of methods to work with mailbox restore operations.
    /// <para>
    /// In order to isolate the <see cref="MailboxRestoreService"/> from Exchange 
    /// a separate <code>RalriDor.MailboxRestoreHost</code> process is
    /// created for each opened database.
    /// </para>
    /// </summary>
    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules", "SA1305:FieldNamesMustNotUseHungarianNotation", Justification = "We don't use the Hungarian notation here.")]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class is complicated")]
    public sealed partial class MailboxRestoreService : Replay.ServiceHost.Implementation.Services.ConfigurableService<Replay.Core.Contracts.MailboxRestore.MailboxRestoreServiceConfiguration>, Replay.Core.Contracts.MailboxRestore.IMailboxRestoreService
    {
        #region Constants
        /// <summary>
        /// Host executable name. It is combined with the binaries directory and
        /// MailboxRestoreDirectoryName to start the host. Stripped of its extension, it is used at
        /// startup to find and kill every running process with that name.
        /// </summary>
        private const string MailboxRestoreHostExe = "RalriDor.MailboxRestoreHost.exe";
        private const string MailboxRestoreHostName = "Mailbox Restore Host";
        /// <summary>
        /// Subdirectory under the binaries path that holds the host executable and serves as its
        /// working directory. CreateRestoreSession also passes it as the restore server subfolder
        /// unless a MapiServer directory exists.
        /// </summary>
        private const string MailboxRestoreDirectoryName = "MR";
        /// <summary>
        /// Configuration section name handed to the base service; the timeouts read through
        /// CurrentConfiguration come from the configuration of this service.
        /// </summary>
        private const string ServiceConfigurationName = "MailboxRestore";
        #endregion
        #region Private readonly fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Recovery points and the mount service are used only for databases opened from a recovery
        /// point; the database factory here only verifies paths.
        /// </summary>
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IEventGenerator _eventGenerator;
        private readonly IDatabaseMountService _databaseMountService;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly MrDatabaseFactory _databaseFactory;
        private readonly IStatusWriterFactory _statusWriterFactory;
        /// <summary>
        /// Settings shared with every restore server started or contacted here; ApplyConfiguration
        /// reloads them when the service configuration changes.
        /// </summary>
        private readonly SrMailboxRestoreSettings _mrSettings;
        private readonly ILocalizationService _localizationService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        #endregion

        #region Private fields

        /// <summary>
        /// Guards _databaseClients, and in OpenDatabase and CloseDatabase also the duplicate check,
        /// mount and dismount of recovery-point volumes, so those steps run one caller at a time.
        /// </summary>
        private readonly object _databaseClientsLock = new object();
        /// <summary>
        /// Guards _restoreSessions; CreateRestoreSession holds it for the whole process start, so
        /// sessions are created one at a time.
        /// </summary>
        private readonly object _restoreSessionsLock = new object();

        /// <summary>
        /// Open databases with their host process and WCF client. An entry is added only after the
        /// host reports the database open and is removed by the private CloseDatabase, so lookups
        /// by id fail for a database that is still opening.
        /// </summary>
        private List<MrDatabaseClientInfo> _databaseClients = new List<MrDatabaseClientInfo>();
        /// <summary>
        /// Running restore servers keyed by the session Guid returned to callers; each server's own
        /// Id is that Guid in string form.
        /// </summary>
        private Dictionary<Guid, SrRestoreServerInstance> _restoreSessions = new Dictionary<Guid, SrRestoreServerInstance>();

        /// <summary>
        /// Live status per restore job id. PerformRestore inserts the object it returns and keeps
        /// changing it from a background task, so readers see progress through the same instance.
        /// </summary>
        private ConcurrentDictionary<Guid, MrRestoreStatus> _restoreJobStatuses = new ConcurrentDictionary<Guid, MrRestoreStatus>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MailboxRestoreService"/>.
        /// </summary>
        /// <param name="configurationService">A helper service that loads, updates and provides configuration settings.</param>
        /// <param name="recoveryPointsProvider">A provider of available recovery points.</param>
        /// <param name="databaseMountService">A database volumes mount service.</param>
        /// <param name="eventGenerator">The Event Generator service.</param>
        /// <param name="backgroundJobService">The background job service.</param>
        /// <param name="databaseFactory">The database factory.</param>
        /// <param name="statusWriterFactory">The status writer factory.</param>
        /// <param name="mrSettings">The provider of mailbox restore settings.</param>
        /// <param name="localizationService">The localization service.</param>
        /// <param name="whiteLabelingService">The white labeling service.</param>
        /// <param name="wmiWrapperFactory">The factory of the <see cref="IWmiWrapper"/> instances.</param>
        public MailboxRestoreService(
            IConfigurationService configurationService, 
            IRecoveryPointsProvider recoveryPointsProvider, 
            IDatabaseMountService databaseMountService, 
            IEventGenerator eventGenerator, 
            IBackgroundJobService backgroundJobService,
            MrDatabaseFactory databaseFactory,
            IStatusWriterFactory statusWriterFactory,
            SrMailboxRestoreSettings mrSettings,
            ILocalizationService localizationService,
            IWhiteLabelingService whiteLabelingService, 
            IWmiWrapperFactory wmiWrapperFactory)
            : base(configurationService, ServiceConfigurationName, true)
        {
            // Only stores dependencies; no host or restore server process is started or killed
            // until Initialize runs.
            _recoveryPointsProvider = recoveryPointsProvider;
            _databaseMountService = databaseMountService;
            _eventGenerator = eventGenerator;
            _backgroundJobService = backgroundJobService;
            _databaseFactory = databaseFactory;
            _statusWriterFactory = statusWriterFactory;
            _mrSettings = mrSettings;
            _localizationService = localizationService;
            _whiteLabelingService = whiteLabelingService;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        #endregion

        #region Public methods

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional. We need to catch all possible exceptions here.")]
        public override void Initialize()
        {
            base.Initialize();

            // Cleanup of host and restore server processes left from an earlier run goes to the
            // thread pool, so Initialize returns without waiting for it.
            Task.Run(() => KillOldMailboxRestoreHostsAndRestoreSessions());

            // On each culture change the new LCID is pushed to every open host on a pool thread.
            // The list is walked under _databaseClientsLock so it cannot change mid-loop, and a
            // failing host is logged and skipped so the rest still get the culture.
            _localizationService.CurrentCultureChanged += (sender, e) =>
            {
                Task.Run(() =>
                {
                    lock (_databaseClientsLock)
                    {
                        foreach (var databaseClient in _databaseClients)
                        {
                            try
                            {
                                // ReSharper disable once AccessToDisposedClosure
                                databaseClient.WcfClient.SetCurrentCulture(e.Culture.LCID);
                            }
                            catch (Exception ex)
                            {
                                // Ignore exceptions.
                                _logger.ErrorException(ex, "Could not set current culture for {0} with ID '{1}'.", MailboxRestoreHostName, databaseClient.Database.Id);
                            }
                        }
                    }
                });
            };
        }

        public void VerifyDatabaseFilePath(string databaseFilePath)
        {
            // Returns nothing, so a bad path can only surface as an exception; OpenDatabase relies
            // on that to dismount volumes before rethrowing.
            _databaseFactory.VerifyDatabasePath(databaseFilePath);
        }

        public bool VerifyDatabaseLogsPath(string logsPath)
        {
            // Returns the factory's verdict on the logs folder as a bool; OpenDatabase calls
            // neither this nor the system-path check.
            return _databaseFactory.VerifyLogsPath(logsPath);
        }

        public bool VerifyDatabaseSystemPath(string systemPath)
        {
            return _databaseFactory.VerifySystemPath(systemPath);
        }

        public Guid OpenDatabase(OpenExchangeDatabaseRequest request)
        {

            // A fresh Guid string becomes the request id; the three-argument OpenDatabase parses
            // it with Guid.Parse into MrDatabase.Id, so the value must stay a Guid string.
            request.Id = Guid.NewGuid().ToString();

            // Only queues the request as a background job and returns the job id at once; the
            // database is not open yet when this returns.
            var job = _backgroundJobService.PushJobToStart(request);

            return job.Id;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This code really will be refactored. Or won't, who knows.")]
        public MrDatabase OpenDatabase(OpenExchangeDatabaseRequest request, CancellationToken cancellationToken, TimeSpan timeout)
        {
            // DisplayName falls back to the file name of the path when none is given: a path
            // ending in db\mail.edb with a blank display name yields "mail.edb".
            // OriginalDatabaseFilePath keeps the requested path for duplicate detection.
            var database = new MrDatabase()
                {
                    Id = Guid.Parse(request.Id),
                    DisplayName = string.IsNullOrWhiteSpace(request.DisplayName)
                        ? Path.GetFileName(request.DatabaseFilePath)
                        : request.DisplayName,
                    OriginalDatabaseFilePath = request.DatabaseFilePath,
                    DatabaseFilePath = request.DatabaseFilePath,
                    LogsPath = request.LogsPath,
                    SystemPath = request.SystemPath,
                    LogsVolume = request.LogsVolume,
                    SystemVolume = request.SystemVolume,
                    DatabaseFileVolume = request.DatabaseFileVolume
                };

            if (!request.HideDatabaseOpenedEvent)
            {
                _eventGenerator.GenerateEvent<EventDefinitions.MailboxRestore.ExchangeDatabaseStartedOpeningEvent, EventDefinitions.MailboxRestore.DatabaseEventDetailsInfo>(new EventDefinitions.MailboxRestore.DatabaseEventDetailsInfo(database));
            }
            
            // isTimedOut and isClosed are set by the timeout continuation and the cancellation
            // callback, and read in the catch block to decide how a failed open is reported and
            // cleaned up.
            bool isTimedOut = false;
            bool isClosed = false;
            // The version is resolved and its required DLLs verified before any lock, mount or
            // process start, so a missing DLL fails the open with nothing to undo.
            var exchangeVersion = GetExchangeVersion(request);
            VerifyExchangeDlls(exchangeVersion);
            MrDatabaseClientInfo databaseClientInfo = null;

            lock (_databaseClientsLock)
            {
                // Duplicate rule: the same requested path, compared ordinally ignoring case, and
                // the same recovery point id. A path ending in MAIL.EDB and one ending in mail.edb
                // count as one database, while one path from two different recovery points may be
                // open twice.
                if (_databaseClients.Find(
                    x =>
                    string.Compare(x.Database.OriginalDatabaseFilePath, request.DatabaseFilePath, StringComparison.OrdinalIgnoreCase) == 0 &&
                    x.RecoveryPointId == request.RecoveryPointId) != null)
                {
                    _logger.Error("The Exchange database '{0}' is already opened.", request.DatabaseFilePath);

                    throw new DatabaseAlreadyOpenedException(SafeFormatter.Format(CultureInfo.InvariantCulture,
                        MailboxRestoreLocalization.DatabaseIsAlreadyOpened, request.DatabaseFilePath));
                }

                // Without a recovery point the path is checked in place. With one, the point's
                // volume images are mounted first and the path checked afterwards, and a failed
                // check dismounts them before rethrowing so no mount is left behind.
                if (string.IsNullOrEmpty(request.RecoveryPointId))
                {
                    VerifyDatabaseFilePath(database.DatabaseFilePath);
                }
                else
                {
                    var recoveryPoint = _recoveryPointsProvider.FindRecoveryPoint(request.RecoveryPointId, false);
                    _databaseMountService.MountDatabaseVolumeImages(database, recoveryPoint);

                    try
                    {
                        VerifyDatabaseFilePath(database.DatabaseFilePath);
                    }
                    catch
                    {
                        _databaseMountService.DismountDatabaseVolumeImages(database);
                        throw;
                    }
                }
            }

            try
            {
                // Starts the host process and its WCF client; the client joins _databaseClients
                // only after the database opens below.
                databaseClientInfo = RunMailboxRestoreHost(database, request.RecoveryPointId);

                bool databaseIsOpened = false;
                // With a finite timeout a delay task is armed. If the delay completes normally
                // before the open succeeds, it flags a timeout and closes the host with a
                // one-second grace, and a resulting failure of the pending call is reported as
                // TimeoutException. Cancelling the token cancels the delay, so its continuation
                // sees TaskStatus.Canceled and does nothing.
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    Task.Delay(timeout, cancellationToken)
                        .ContinueWith(task =>
                        {
                            if (!databaseIsOpened && task.Status == TaskStatus.RanToCompletion)
                            {
                                isTimedOut = true;
                                CloseDatabase(databaseClientInfo, TimeSpan.FromSeconds(1.0));
                            }
                        });
                }

                // Cancellation closes the host with a one-second grace and marks isClosed so the
                // catch block does not close it again. The registration is disposed once the open
                // returns, so later cancellation no longer closes the database.
                Action actionOnCancellationRequested = () => 
                {
                    CloseDatabase(databaseClientInfo, TimeSpan.FromSeconds(1.0));
                    isClosed = true;
                };
                
                using (cancellationToken.Register(actionOnCancellationRequested))
                {
                    // The open runs through the fault translator so host-side exceptions surface
                    // with their own types. The success flag is set right after the open returns
                    // so a later timeout continuation skips closing the host.
                    InvokeActionInMailboxRestoreHost(() =>
                    {
                        databaseClientInfo.WcfClient.OpenDatabase(database.DatabaseFilePath, database.LogsPath, database.SystemPath, exchangeVersion);
                        databaseIsOpened = true;

                        lock (_databaseClientsLock)
                        {
                            _databaseClients.Add(databaseClientInfo);
                        }
                    });
                }

                // The opened event, like the started event above, is suppressed when the request
                // asks to hide it.
                if (!request.HideDatabaseOpenedEvent)
                {
                    _eventGenerator.GenerateEvent<EventDefinitions.MailboxRestore.ExchangeDatabaseOpenedEvent, EventDefinitions.MailboxRestore.DatabaseEventDetailsInfo>(new EventDefinitions.MailboxRestore.DatabaseEventDetailsInfo(database));
                }
            }
            catch (Exception ex)
            {
                // A timeout is reported as a bare TimeoutException, with the original error only
                // logged.
                if (isTimedOut)
                {
                    _logger.ErrorException(ex, "Timed out while trying to open Exchange database '{0}'.", database.DatabaseFilePath);
                    throw new TimeoutException();
                }

                // A host not already closed by cancellation is closed here, which also dismounts
                // its volumes and drops any list entry; a host closed by cancellation needs
                // nothing more.
                if (!isClosed && databaseClientInfo != null)
                {
                    CloseDatabase(databaseClientInfo, TimeSpan.FromSeconds(1.0));
                }
                else if (databaseClientInfo == null && !string.IsNullOrEmpty(request.RecoveryPointId))
                {
                    // The host never started, so CloseDatabase cannot run. The volume images
                    // mounted above are dismounted here instead.
                    lock (_databaseClientsLock)
                    {
                        // Dismounting takes the clients lock, matching the mount done under it
                        // above.
                        _databaseMountService.DismountDatabaseVolumeImages(database);
                    }
                }

                // The original exception is rethrown after cleanup, so callers see the host's
                // translated error.
                throw;
            }

            return database;
        }

        public MrDatabaseCollection GetOpenDatabases()
        {
            var result = new MrDatabaseCollection();

            // Each open database is copied into a new collection under the lock, so later opens
            // and closes do not change the returned collection's membership.
            InvokeActionInMailboxRestoreHost(() =>
            {
                lock (_databaseClientsLock)
                {
                    _databaseClients.ForEach(clientInfo => result.Add(clientInfo.Database));
                }
            });

            return result;
        }

        public void CloseDatabase(Guid databaseId)
        {
            // Unknown ids throw MailboxRestoreHostNotFoundException from GetDatabaseClientInfo;
            // known ones close with the configured close timeout, not the one-second grace used on
            // failed opens.
            var clientInfo = GetDatabaseClientInfo(databaseId);
            var timeout = CurrentConfiguration.MailboxRestoreHostCloseTimeout;
            CloseDatabase(clientInfo, timeout);
        }

        public MrMailboxCollection GetMailboxes(Guid databaseId)
        {
            // Resolving the client first gives unknown ids a not-found error before any host call;
            // the host's array is then copied into the contract's collection type.
            var databaseClientInfo = GetDatabaseClientInfo(databaseId);

            var result = new MrMailboxCollection();

            InvokeActionInMailboxRestoreHost(() =>
            {
                var mailboxes = databaseClientInfo.WcfClient.GetMailboxes();

                foreach (var mailbox in mailboxes)
                {
                    result.Add(mailbox);
                }
            });

            return result;
        }

        public MrFolderCollection GetFolders(GetFoldersRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var databaseClientInfo = GetDatabaseClientInfo(request.DatabaseId);

            var result = new MrFolderCollection();

            InvokeActionInMailboxRestoreHost(() =>
            {
                // Folders come back for one mailbox number as a tree whose nodes carry Subfolders,
                // and are passed on without flattening.
                var folders = databaseClientInfo.WcfClient.GetFolders(request.MailboxNumber);

                foreach (var folder in folders)
                {
                    result.Add(folder);
                }
            });

            return result;
        }

        public GetFolderItemsResponse GetFilteredMrFolderItemsByPage(MrFolderItemFilter filter, int folderItemsPerPage, int pageNumber)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            var databaseClientInfo = GetDatabaseClientInfo(filter.DatabaseId);

            GetFolderItemsResponse result = null;

            InvokeActionInMailboxRestoreHost(() =>
            {
                // Paging is done by the host; this side only forwards the filter, page size and
                // page number and returns the host's response as is.
                result = databaseClientInfo.WcfClient.GetFilteredMrFolderItemsByPage(filter, folderItemsPerPage, pageNumber);
            });

            return result;
        }

        public void VerifyExchangeDlls(ExchangeServerVersion version)
        {
            // A new RequiredDllService is made per call; VerifyDlls returns nothing, so problems
            // surface as exceptions, which is how OpenDatabase stops before starting a host.
            var service = new MrDllService();
            service.VerifyDlls(version);
        }

        public ExchangeDllCollection GetRequiredExchangeDlls(ExchangeServerVersion version)
        {
            var service = new MrDllService();
            var requiredDlls = service.GetRequiredDlls(version);

            var result = new ExchangeDllCollection();

            foreach (var requiredDll in requiredDlls)
            {
               // Each required DLL becomes a contract entry. A DLL with no current version is
               // reported as "0.0", the text of new Version().
               result.Add(new Replay.Core.Contracts.MailboxRestore.ExchangeDll
               {
                   FileName = requiredDll.FileName,
                   FilePath = requiredDll.CurrentFilePath,
                   Version = (requiredDll.CurrentVersion ?? new Version()).ToString(),
                   MinRequiredVersion = requiredDll.MinRequiredVersion.ToString()
               });
            }

            return result;
        }

        public ExchangeDllCollection GetRequiredDllsInfo(GetRequiredDllsInfoRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Exactly one source must be given: both null or both set throw. A request with only
            // HostName reads DLL info from that server, one with only Directory reads it from that
            // folder.
            if ((request.HostName == null && request.Directory == null) ||
                (request.HostName != null && request.Directory != null))
            {
                throw new InvalidOperationException(MailboxRestoreLocalization.HostNameOrDirectoryShouldBeProvided);
            }
            
            // Credentials are optional; without them the DLL service receives a null user name and
            // password.
            string userName = request.Credentials != null ? request.Credentials.UserName : null;
            string userPassword = request.Credentials != null ? request.Credentials.PasswordDecrypted : null;

            var dllService = new MrDllService();
            var requiredDlls = request.HostName != null
                ? dllService.GetRequiredDllsInfoFromServer(request.HostName, userName, userPassword, request.Version)
                : dllService.GetRequiredDllsInfoFromDirectory(request.Directory, userName, userPassword, request.Version);

            var result = new ExchangeDllCollection();

            foreach (var dll in requiredDlls)
            {
                result.Add(new Replay.Core.Contracts.MailboxRestore.ExchangeDll
                {
                    FileName = dll.FileName,
                    FilePath = dll.CurrentFilePath,
                    Version = (dll.CurrentVersion ?? new Version()).ToString(),
                    MinRequiredVersion = dll.MinRequiredVersion.ToString()
                });
            }

            return result;
        }

        public void CopyRequiredDlls(
            ExchangeDllCollection requiredDlls, 
            ExchangeServerVersion version,
            BaseCredentials credentials)
        {
            if (requiredDlls == null)
            {
                throw new ArgumentNullException("requiredDlls");
            }

            string userName = credentials != null ? credentials.UserName : null;
            string userPassword = credentials != null ? credentials.PasswordDecrypted : null;
            
            var dlls = new List<MrDllFile>();
            foreach (var dll in requiredDlls)
            {
                // The contract's version text is parsed back with new Version, so an entry
                // reported as "0.0" round-trips, while text such as a bare "15" throws
                // ArgumentException before any copying starts.
                dlls.Add(new MrDllFile
                {
                    FileName = dll.FileName,
                    ExchangeVersion = version,
                    CurrentFilePath = dll.FilePath,
                    CurrentVersion = new Version(dll.Version)
                });
            }

            var service = new MrDllService();
            service.CopyRequiredDlls(dlls.ToArray(), userName, userPassword);
        }

        public DllFileCollection DownloadRequiredDlls(string exchangeVersion)
        {
            EdbFileVersion version = default(EdbFileVersion);

            // The first run of four digits picks the release, so "Exchange 2013 SP1" maps to
            // Ex2013. Text without such a run, or with a year not listed, reaches the default
            // branch and throws UnknownExchangeVersionException.
            var match = Regex.Match(exchangeVersion, @"\d{4}", RegexOptions.Compiled);

            if (match != null)
            {
                switch (match.Value)
                {
                    case "2007":
                        version = EdbFileVersion.Ex2007;
                        break;
                    case "2010":
                        version = EdbFileVersion.Ex2010;
                        break;
                    case "2013":
                        version = EdbFileVersion.Ex2013;
                        break;
                    case "2016":
                        version = EdbFileVersion.Ex2016;
                        break;
                    default:
                        throw new Replay.Common.Contracts.Metadata.Exchange.UnknownExchangeVersionException(exchangeVersion);
                }
            }

            var service = new MrDllService();
            var requiredDlls = service.GetRequiredDlls(version);

            var result = new DllFileCollection();

            // A missing or incompatible DLL fails the whole download unless it is optional. Absent
            // optional ones are skipped, and each present, compatible file is read fully into
            // memory.
            foreach (var requiredDll in requiredDlls)
            {
                if (!requiredDll.IsPresentAndCompatible && !requiredDll.IsOptional)
                {
                    throw new FileNotFoundException(SafeFormatter.Format(MailboxRestoreLocalization.Culture, MailboxRestoreLocalization.ExchangeDllNotFoundException, requiredDll.FileName, version));
                }

                if (requiredDll.IsPresentAndCompatible)
                {
                    result.Add(new DllFile { FileName = requiredDll.FileName, Content = File.ReadAllBytes(requiredDll.CurrentFilePath) });
                }
            }

            return result;
        }

        public IBackgroundJob StartSearch(MrSearchJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The host starts the search under the request's JobId before the background job is
            // queued, so if the host call throws, no job is created.
            var databaseClientInfo = GetDatabaseClientInfo(request.DatabaseId);

            IBackgroundJob backgroundJob = null;

            InvokeActionInMailboxRestoreHost(
                () =>
                    {
                        databaseClientInfo.WcfClient.StartSearch(request.SearchParameters, request.JobId);
                    });

            backgroundJob = _backgroundJobService.PushJobToStart(request);

            return backgroundJob;
        }

        public MrSearchStatus GetSearchStatus(Guid databaseId, Guid searchJobId)
        {
            var databaseClientInfo = GetDatabaseClientInfo(databaseId);

            MrSearchStatus result = null;

            InvokeActionInMailboxRestoreHost(
                () =>
                {
                    result = databaseClientInfo.WcfClient.GetSearchStatus(searchJobId);
                });

            return result;
        }

        public void StopSearch(Guid databaseId, Guid searchJobId)
        {
            var databaseClientInfo = GetDatabaseClientInfo(databaseId);

            InvokeActionInMailboxRestoreHost(() => { databaseClientInfo.WcfClient.StopSearch(searchJobId); });
        }

        public GetSearchResultsResponse GetFilteredSearchResultsByPage(MrSearchResultsFilter filter, int foundItemsPerPage, int pageNumber)
        {
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            // A search job is tied to its database only through the original job request, so the
            // database is recovered by reading the job and casting its request; a job id whose
            // request is not a search request fails the cast.
            var jobInfo = _backgroundJobService.BackgroundJobsProvider.GetInfoById(filter.SearchJobId, false);
            var searchRequest = (MrSearchJobRequest)jobInfo.Request;

            var databaseClientInfo = GetDatabaseClientInfo(searchRequest.DatabaseId);

            GetSearchResultsResponse result = null;

            InvokeActionInMailboxRestoreHost(
                () =>
                {
                    result = databaseClientInfo.WcfClient.GetFilteredSearchResultsByPage(filter, foundItemsPerPage, pageNumber);
                });

            return result;
        }

        public MrFoundItemCollection GetAllSearchResultsReduced(Guid searchJobId)
        {
            // Same lookup as the paged call; the host's reduced results arrive as an array and are
            // copied item by item.
            var jobInfo = _backgroundJobService.BackgroundJobsProvider.GetInfoById(searchJobId, false);
            var searchRequest = (MrSearchJobRequest)jobInfo.Request;

            var databaseClientInfo = GetDatabaseClientInfo(searchRequest.DatabaseId);

            var result = new MrFoundItemCollection();

            InvokeActionInMailboxRestoreHost(
                () =>
                {
                    var foundItems = databaseClientInfo.WcfClient.GetAllSearchResultsReduced(searchJobId);

                    for(int i = 0; i < foundItems.Length; i++)
                    {
                        result.Add(foundItems[i]);
                    }

                });

            return result;
        }

        public MrRestoreSession CreateRestoreSession(string displayName, BaseCredentials credentials)
        {
            // A blank display name is rejected as ArgumentNullException, and credentials need a
            // non-blank user name and password before any process starts.
            if (displayName == null || string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentNullException("displayName");
            }

            if (credentials == null)
            {
                throw new ArgumentNullException("credentials");
            }

            if (string.IsNullOrWhiteSpace(credentials.UserName) || string.IsNullOrWhiteSpace(credentials.Password))
            {
                throw new ArgumentException(MailboxRestoreLocalization.CredentialsShouldContainValidNameAndPassword);
            }

            var id = Guid.NewGuid();

            _logger.Debug("Creating a new restore session (starting MAPI wrapper process). Id: '{0}', display name: '{1}', user name: '{2}'.", id, displayName, credentials.UserName);

            lock (_restoreSessionsLock)
            {
                // The plain password is copied character by character into a SecureString for the
                // process start.
                var password = new SecureString();
                credentials.Password.ToList().ForEach(c => password.AppendChar(c));

                var statusWriter = _statusWriterFactory.Create(_logger);

                // The MR subfolder is passed by default; when a MapiServer directory sits under
                // the application base, an empty subfolder is passed instead.
                string subFolderPath = MailboxRestoreDirectoryName;

                string mapiWrapperSubDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapiServer");
                if (Directory.Exists(mapiWrapperSubDirectory))
                {
                    subFolderPath = string.Empty;
                }

                // The callback starts the restore server and returns its process id. In an
                // interactive session whose id is not 0, the process starts directly as the
                // current user with UserName cleared; otherwise ImpersonatedProcessRunner starts
                // it with the status writer. Both release their process object after reading the
                // id.
                var restoreServer = RestoreServerRunner.StartRestoreServer(id.ToString(), displayName, credentials.UserName, password, subFolderPath, startInfo =>
                {
                    if (Environment.UserInteractive && Process.GetCurrentProcess().SessionId != 0)
                    {
                        startInfo.UserName = null;
                        using (var restoreProcess = Process.Start(startInfo))
                        {
                            return restoreProcess.Id;
                        }
                    }

                    using (var processRunner = new ImpersonatedProcessRunner(startInfo, statusWriter))
                    {
                        processRunner.Start();
                        return processRunner.ProcessId;
                    }
                }, _mrSettings);

                _logger.Debug("Restore session '{0}' is successfully created; MAPI loaded flag = '{1}'.", restoreServer.Id, restoreServer.IsMapiLoaded);

                // A server that started but reports no MAPI is stopped at once and never stored,
                // so a failed session leaves no registered entry.
                if (!restoreServer.IsMapiLoaded)
                {
                    RestoreServerRunner.StopRestoreServer(restoreServer);
                    throw new InvalidOperationException(MailboxRestoreLocalization.MapiCouldNotBeDetectedErrorMessage);
                }

                // The session is registered only after MAPI is confirmed, under the Guid handed
                // back to the caller.
                _restoreSessions.Add(id, restoreServer);

                return new MrRestoreSession { Id = id, DisplayName = displayName };
            }
        }

        public MrRestoreSessionCollection GetRestoreSessions()
        {
            var result = new MrRestoreSessionCollection();

            lock (_restoreSessionsLock)
            {
                // Projects each stored server into a contract object, turning its string Id back
                // into the session Guid.
                _restoreSessions.Values.ToList().ForEach(session => result.Add(new MrRestoreSession { Id = new Guid(session.Id), DisplayName = session.DisplayName }));
            }

            return result;
        }

        public void RemoveRestoreSession(Guid restoreSessionId)
        {
            _logger.Debug("Removing restore session (stopping MAPI wrapper process). Id: '{0}'.", restoreSessionId);

            lock (_restoreSessionsLock)
            {
                // An unknown id throws KeyNotFoundException from the indexer. The entry is removed
                // only after StopRestoreServer returns, so a failing stop leaves it in the
                // dictionary.
                var restoreServer = _restoreSessions[restoreSessionId];
                RestoreServerRunner.StopRestoreServer(restoreServer);
                _restoreSessions.Remove(restoreSessionId);
            }
        }

        public MapiProfileCollection GetMapiProfiles(Guid restoreSessionId)
        {
            _logger.Debug("Retrieving MAPI profiles: restore session Id = '{0}'.", restoreSessionId);

            SrRestoreServerInstance restoreServer = null;

            // The lock covers only the lookup; the profile query runs outside it on a short-lived
            // RestoreService bound to the server's id, so other session calls are not held up
            // meanwhile.
            lock (_restoreSessionsLock)
            {
                restoreServer = _restoreSessions[restoreSessionId];
            }

            var result = new MapiProfileCollection();

            using (var restoreService = new SrRestoreService(_mrSettings, restoreServer.Id))
            {
                var profiles = restoreService.GetMapiProfiles();
                foreach (var profile in profiles)
                {
                    // Each profile is mapped with its PST files; a PstFile Id comes from the
                    // message service uid, which VerifyRestoreJobRequest requires to be non-empty
                    // for an existing PST target.
                    var item = new MapiProfile();

                    item.Name = profile.ProfileName;

                    item.IsDefault = profile.IsDefaultProfile;

                    item.PstFiles = new PstFileCollection();
                    foreach (var pstFile in profile.PstFiles)
                    {
                        var newPstFile = new PstFile();

                        newPstFile.Id = pstFile.MessageServiceUid;
                        newPstFile.DisplayName = pstFile.DisplayName;
                        newPstFile.FilePath = pstFile.FilePath;
                        newPstFile.Exists = pstFile.Exists;
                        
                        item.PstFiles.Add(newPstFile);
                    }
                    
                    result.Add(item);
                }
            }

            return result;
        }


        public AddressBookEntryCollection GetGlobalAddressBook(Guid restoreSessionId, string profileName)
        {
            _logger.Debug("Retrieving global address book entries profiles: restore session ID = '{0}', profile name = '{1}'.", restoreSessionId, profileName);
            
            SrRestoreServerInstance restoreServer = null;

            lock (_restoreSessionsLock)
            {
                restoreServer = _restoreSessions[restoreSessionId];
            }

            var result = new AddressBookEntryCollection();

            using (var restoreService = new SrRestoreService(_mrSettings, restoreServer.Id))
            {
                try
                {
                    // Entries are read through the named profile. UserName becomes DisplayName and
                    // the distinguished name is kept, both of which VerifyRestoreJobRequest
                    // requires for ActiveDirectory restores.
                    var entries = restoreService.GetMailboxesFromAddressBook(new SrMapiProfile() { ProfileName = profileName });

                    foreach (var entry in entries)
                    {
                        var item = new AddressBookEntry() { DisplayName = entry.UserName, DistinguishedName = entry.UserDistinguishedName };
                        result.Add(item);
                    }
                }
                catch (global::MailboxRestore.Contracts.Exceptions.MapiException e)
                {
                    // One specific MAPI error code is turned into an MRException whose localized
                    // message names the core product from the white-labeling settings; every other
                    // MAPI error is rethrown unchanged.
                    if ((int) e.MapiErrorCode == -2147220991)
                    {
                        _logger.ErrorException(e, "Unable to open Exchange Address Book: insufficient permissions. Rapid Recovery Core and Exchange Server may be in different domains. Profile: '{0}'.", profileName);
                        throw new global::MailboxRestore.Contracts.Exceptions.MRException(string.Format(CultureInfo.CurrentCulture, MailboxRestoreLocalization.CouldNotOpeAddressBookErrorMessage, _whiteLabelingService.WhiteLabelingInfo.CoreProductName));
                    }

                    throw;
                }
            }

            return result;
        }

        public IBackgroundJob StartRestore(MrRestoreJobRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The request is validated synchronously, so bad input fails here instead of inside
            // the background job.
            VerifyRestoreJobRequest(request);
            
            var backgroundJob = _backgroundJobService.PushJobToStart(request);

            return backgroundJob;
        }

        public MrRestoreStatus GetRestoreStatus(Guid restoreJobId)
        {             
            // Reads the live status object; an unknown job id throws KeyNotFoundException.
            var status = _restoreJobStatuses[restoreJobId];
            return status;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional. We need to catch all possible exceptions here.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "TODO: refactor this later.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "TODO: refactor this later.")]
        public MrRestoreStatus PerformRestore(MrRestoreJobRequest request, CancellationToken cancellationToken)
        {
            var status = new MrRestoreStatus();
            // The status is registered before aggregation so GetRestoreStatus finds the job at
            // once. Aggregation runs on the caller's thread and can throw, for example on an
            // unknown folder id, before any restore starts.
            _restoreJobStatuses[request.JobId] = status;

            var objectsToRestorePerDb = AggregateObjectsToRestore(request, status, cancellationToken);

            // Databases are restored one after another on a pool thread while this method returns
            // the shared status at once. The task updates that object as it goes, and each of its
            // exit paths sets IsFinished.
            Task.Run(() =>
                         {
                             try
                             {
                                 foreach (var databaseId in objectsToRestorePerDb.Keys)
                                 {
                                     // With StopOnError, an error message left by the previous
                                     // database stops the loop before the next one starts; in
                                     // other modes each database is attempted.
                                     if (!string.IsNullOrWhiteSpace(status.ErrorMessage) && 
                                         request.ErrorHandlingMode == ErrorHandlingMode.StopOnError)
                                     {
                                         break;
                                     }

                                     // A snapshot before each database keeps counts cumulative: if
                                     // earlier databases processed 120 items and this host reports
                                     // 30, ProcessedItemsCount becomes 150.
                                     var statusBefore = status.Clone();                                     
                                     
                                     // CurrentDatabaseId tells ContinueRestore which host to
                                     // resume when UserInteractionRequired is raised.
                                     status.CurrentDatabaseId = databaseId;

                                     try
                                     {
                                         var databaseClientInfo = GetDatabaseClientInfo(databaseId);
                                         // The host receives a copy of the request narrowed to
                                         // this database's aggregated objects.
                                         databaseClientInfo.WcfClient.StartRestore(
                                             new MrRestoreJobRequest(request, objectsToRestorePerDb[databaseId]));

                                         MrRestoreStatus innerStatus = new MrRestoreStatus();
                                         // Polls the host once a second, checking cancellation
                                         // around each call, until the host reports finished or
                                         // cancellation is requested. The error message is rebuilt
                                         // on each poll, so a cleared host error clears the shared
                                         // one.
                                         do
                                         {
                                             Thread.Sleep(1000);
                                             cancellationToken.ThrowIfCancellationRequested();
                                             innerStatus = databaseClientInfo.WcfClient.GetRestoreStatus(request.JobId);
                                             cancellationToken.ThrowIfCancellationRequested();
                                             status.ProcessedItemsCount = statusBefore.ProcessedItemsCount + innerStatus.ProcessedItemsCount;
                                             status.RestoredItemsCount = statusBefore.RestoredItemsCount + innerStatus.RestoredItemsCount;
                                             status.UserInteractionRequired = innerStatus.UserInteractionRequired;

                                             if (!string.IsNullOrWhiteSpace(innerStatus.ErrorMessage))
                                             {
                                                 status.ErrorMessage = string.Format(CultureInfo.InvariantCulture, MailboxRestoreLocalization.ErrorDuringRestore, databaseClientInfo.Database.DisplayName, innerStatus.ErrorMessage);
                                             }
                                             else
                                             {
                                                 status.ErrorMessage = null;
                                             }                                             
                                         }
                                         while (!cancellationToken.IsCancellationRequested && !innerStatus.IsFinished);
                                     }
                                     catch (OperationCanceledException)
                                     {
                                         throw;
                                     }
                                     catch (Exception ex)
                                     {
                                         // A failure for one database ends the whole job: the
                                         // error and IsFinished are set on the stored status, and
                                         // an OperationCanceledException hands control to the stop
                                         // path below.
                                         _logger.ErrorException(ex, "Failed to run mail restore (Job ID: '{0}') for database '{1}'. The entire operation will be canceled.", request.JobId, databaseId);
                                         _restoreJobStatuses[request.JobId].ErrorMessage = string.Format(CultureInfo.InvariantCulture, MailboxRestoreLocalization.CouldNotStartRestoreErrorMessage, ex.TryGetLocalizedMessage(false));
                                         _restoreJobStatuses[request.JobId].IsFinished = true;
                                         throw new OperationCanceledException();
                                     }
                                 }

                                 status.IsFinished = true;
                             }
                             catch (OperationCanceledException)
                             {
                                 status.IsFinished = true;

                                 // Cancellation or a per-database failure asks every involved host
                                 // to stop this job in parallel; each stop error is logged so the
                                 // other stops still run.
                                 Parallel.ForEach(objectsToRestorePerDb.Keys,
                                                  databaseId =>
                                                      {
                                                          var databaseClientInfo = GetDatabaseClientInfo(databaseId);

                                                          try
                                                          {
                                                              databaseClientInfo.WcfClient.StopRestore(request.JobId);
                                                          }
                                                          catch (Exception ex)
                                                          {
                                                              _logger.ErrorException(ex, "Failed to stop restore (job ID '{0}') for database '{1}' ('{2}').", request.JobId, databaseClientInfo.Database.DisplayName, databaseClientInfo.Database.Id);
                                                          }
                                                      });
                             }
                             catch (Exception ex)
                             {
                                 // Any other failure is recorded as the job's error using the raw
                                 // exception message, and the job is marked finished.
                                 _logger.ErrorException(ex, "An error has occurred in internal restore job task. Restore job Id: '{0}'.", request.JobId);
                                 status.IsFinished = true;
                                 status.ErrorMessage = ex.Message;
                             }
                         });

            return status;
        }

        public void ContinueRestore(Guid restoreJobId)
        {
            // Routes the resume to the host of the database the job is currently on; an unknown
            // job id throws KeyNotFoundException.
            var status = _restoreJobStatuses[restoreJobId];
            var databaseClientInfo = GetDatabaseClientInfo(status.CurrentDatabaseId);
            databaseClientInfo.WcfClient.ContinueRestore(restoreJobId);
        }

        /// <summary>
        /// Applies configuration changes.
        /// </summary>
        /// <param name="oldConfiguration">Old configuration.</param>
        /// <param name="newConfiguration">New configeration.</param>
        protected override void ApplyConfiguration(MailboxRestoreServiceConfiguration oldConfiguration, MailboxRestoreServiceConfiguration newConfiguration)
        {
            // Both configurations are ignored; any change just reloads the shared mailbox restore
            // settings.
            _mrSettings.LoadSettings();
        }

        /// <summary>
        /// Performs tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing"><b>true</b>, if need to dispose the object; <b>false</b> otherwise.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Dispose method should not throw exceptions.")]
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                try
                {
                    // Closing runs on at most eight workers, fewer on smaller machines: four
                    // processors give four, sixteen give eight.
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 8)
                    };

                    // Arrays are taken first because CloseDatabase and RemoveRestoreSession remove
                    // entries from the collections being walked; the Clear calls then empty
                    // whatever remains.
                    var databaseClients = _databaseClients.ToArray();
                    Parallel.ForEach(databaseClients, parallelOptions, databaseClient => CloseDatabase(databaseClient, CurrentConfiguration.MailboxRestoreHostDisposeTimeout));
                    _databaseClients.Clear();

                    var restoreSessions = _restoreSessions.Keys.ToArray();
                    Parallel.ForEach(restoreSessions, parallelOptions, restoreSession => RemoveRestoreSession(restoreSession));
                    _restoreSessions.Clear();
                }
                catch (Exception ex)
                {
                    // Any failure is logged and swallowed so disposal completes.
                    _logger.ErrorException(ex, "Could not gracefully dispose Mailbox Restore Service.");
                }
            }
        }

        #endregion

        #region Private methods
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to log it.")]
        private void CloseDatabase(MrDatabaseClientInfo clientInfo, TimeSpan timeout)
        {
            // Shutdown order: signal the host's named close event, close the WCF client, wait up
            // to the timeout for exit, kill on overrun, then dismount volumes and drop the list
            // entry under the lock.
            _logger.Debug("Closing Mailbox Restore Host process. Database id = '{0}', Exchange database path = '{1}'.", clientInfo.Database.Id, clientInfo.Database.DatabaseFilePath);

            // The event sits in the Global namespace so it is visible across sessions; its name
            // ends with the database id, which is the host id passed on the host's command line,
            // so only that host is signalled.
            using (var closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RalriDor.Mailbox.Restore.Host.CloseEvent." + clientInfo.Database.Id))
            {
                closeEvent.Set();
            }

            try
            {
                // Close or Dispose failures are logged at debug level only and do not skip the
                // wait and kill below.
                clientInfo.WcfClient.Close();
                ((IDisposable)clientInfo.WcfClient).Dispose();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Could not gracefully dispose (close) WCF client for mailbox restore host. Database id = '{0}'.", clientInfo.Database.Id);
            }

            var process = clientInfo.MailboxRestoreHostProcess;
            // The TimeSpan is truncated to whole milliseconds; the one-second grace used by
            // OpenDatabase waits 1000 ms before the process is killed.
            process.WaitForExit((int)timeout.TotalMilliseconds);
            if (!process.HasExited)
            {
                _logger.Info("{0} seconds timeout reached for exiting {1} process. The process will be terminated.", (int)timeout.TotalSeconds, MailboxRestoreHostExe);
                KillMailboxRestoreHostProcess(process);
            }
            else
            {
                _logger.Debug("Mailbox Restore Host process (database id = '{0}') is completed {1}", clientInfo.Database.Id, process.ExitCode == 0 ? "successfully" : "with error code: " + process.ExitCode);
            }

            // List.Remove does nothing for a client never added, so this also serves hosts closed
            // during a failed open.
            lock (_databaseClientsLock)
            {
                _databaseMountService.DismountDatabaseVolumeImages(clientInfo.Database);
                _databaseClients.Remove(clientInfo);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to log it.")]
        private static void KillMailboxRestoreHostProcess(Process mailboxRestoreHostProcess)
        {
            try
            {
                // Kill errors, such as on a process that has already exited, are logged as
                // warnings instead of thrown.
                mailboxRestoreHostProcess.Kill();
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Exception caught while terminating the Mailbox Restore Host process.");
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The object will be disposed later in CloseDatabase method.")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It should be ignored here.")]
        private MrDatabaseClientInfo RunMailboxRestoreHost(MrDatabase database, string recoveryPointId)
        {
            // The database Guid string doubles as host id: it is the host's command-line argument,
            // the suffix of its named events and the last segment of its pipe address, so all
            // three must agree.
            var databaseId = database.Id.ToString();
            var mailboxRestoreHostProcess = RunMailboxRestoreHostProcess(databaseId, database.DatabaseFilePath);

            var wcfClient = CreateWcfClient(databaseId);
            // If the channel faults, the list entry for this database gets a fresh client on the
            // same pipe so later calls can go on; a database not yet in the list is left as is.
            wcfClient.InnerChannel.Faulted += (sender, e) => 
            {
                lock (_databaseClientsLock)
                {
                    var clientInfo = _databaseClients.Find(x => x.Database.Id == database.Id);
                    if (clientInfo != null)
                    {
                        _logger.Debug("WCF restore server client is in faulted state; re-creating it.");
                        clientInfo.WcfClient = CreateWcfClient(databaseId);
                    }
                }
            };
            
            // A culture failure is logged and tolerated so the open can still proceed.
            try
            {
                wcfClient.SetCurrentCulture(_localizationService.CurrentCulture.LCID);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to set current culture to {0} in {1} (database ID: '{2}').", _localizationService.CurrentCulture, MailboxRestoreHostName, databaseId);
            }

            // The record is returned without being added to _databaseClients; OpenDatabase adds it
            // once the host has opened the file.
            var clientData = new MrDatabaseClientInfo()
            {
                Database = database,
                WcfClient = wcfClient,
                MailboxRestoreHostProcess = mailboxRestoreHostProcess,
                RecoveryPointId = recoveryPointId
            };

            return clientData;
        }

        private Process RunMailboxRestoreHostProcess(string hostId, string exchangeDatabasePath)
        {
            var binariesPath = GetBinariesPath();

            // The host runs from the MR subfolder with a hidden window and without the shell, and
            // its only argument is the host id.
            var startInfo = new ProcessStartInfo()
            {
                Arguments = string.Format(CultureInfo.InvariantCulture, "{0}", hostId),
                FileName = Path.Combine(binariesPath, MailboxRestoreDirectoryName, MailboxRestoreHostExe),
                WorkingDirectory = Path.Combine(binariesPath, MailboxRestoreDirectoryName),
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            _logger.Debug("Starting Mailbox Restore Host: full file name = '{0}', host Id = '{1}', Exchange database path = '{2}'.", startInfo.FileName, startInfo.Arguments, exchangeDatabasePath);

            var mailboxRestoreHostProcess = Process.Start(startInfo);
            // A null process or a zero handle is treated as a failed launch.
            if (mailboxRestoreHostProcess == null || mailboxRestoreHostProcess.Handle == IntPtr.Zero)
            {
                _logger.Error("Mailbox Restore Host process is null or its handle equals zero.", MailboxRestoreHostName, MailboxRestoreHostExe);
                throw new MailboxRestoreHostNotFoundException(string.Format(MailboxRestoreLocalization.Culture, MailboxRestoreLocalization.CannotConnectToHost, MailboxRestoreHostName, MailboxRestoreHostExe));
            }

            _logger.Info("Process with name: '{0}' and id: '{1}' has been started", mailboxRestoreHostProcess.ProcessName, mailboxRestoreHostProcess.Id);
            // The host signals a Global named load event suffixed with its id when ready; if that
            // does not happen within MailboxRestoreHostLoadingTimeout, the start fails with
            // MailboxRestoreHostNotFoundException.
            using (var loadedEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\RalriDor.Mailbox.Restore.Host.LoadEvent." + hostId))
            {
                if (!loadedEvent.WaitOne(CurrentConfiguration.MailboxRestoreHostLoadingTimeout))
                {
                    _logger.Error("The loaded event was not set to signaled state by {0} in time.", MailboxRestoreHostName);
                    throw new MailboxRestoreHostNotFoundException(string.Format(MailboxRestoreLocalization.Culture, MailboxRestoreLocalization.CannotConnectToHost, MailboxRestoreHostName, MailboxRestoreHostExe));
                }
            }               

            return mailboxRestoreHostProcess;
        }

        private static string GetBinariesPath()
        {
            // CodeBase is a file URI, so it is converted to a local path before taking the
            // directory; the host executable is found relative to this assembly's folder, not the
            // current directory.
            var thisAssembly = Assembly.GetExecutingAssembly();
            var uriPath = new Uri(thisAssembly.CodeBase);
            var localPath = uriPath.LocalPath;
            var directoryPath = Path.GetDirectoryName(localPath);
            return directoryPath;
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The object will be disposed later in CloseDatabase method.")]
        private static MailboxRestoreHost.WcfMailboxRestoreServerClient CreateWcfClient(string hostId)
        {
            // Named-pipe binding with transport security turned off. Timeouts and size quotas are
            // set at or near their maximums: a send may take up to 1440 minutes, receive never
            // times out, and messages may reach int.MaxValue bytes.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;

            binding.OpenTimeout = TimeSpan.FromMinutes(10);
            binding.CloseTimeout = TimeSpan.FromMinutes(10);
            binding.SendTimeout = TimeSpan.FromMinutes(1440);
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxConnections = 128;

            // The pipe endpoint path ends in the host id, so each client reaches exactly one host
            // process.
            var endpointAddress = new EndpointAddress("net.pipe://localhost/WcfMailboxRestoreServer/" + hostId);
            
            var client = new MailboxRestoreHost.WcfMailboxRestoreServerClient(binding, endpointAddress);
            // Each operation's serializer is allowed an object graph of up to int.MaxValue items,
            // in line with the message size limit above.
            foreach (var operation in client.Endpoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue; 
            }

            return client;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Activator.CreateInstance can throw a lot of different exceptions; in this way we can catch all of them.")]
        private static void InvokeActionInMailboxRestoreHost(Action action)
        {
            // Runs a host call and turns a host fault back into a local exception. Faults without
            // detail and all other exceptions are logged and rethrown unchanged.
            try
            {
                action();
            }
            catch (FaultException ex)
            {
                var faultMessage = ex.CreateMessageFault();

                if (faultMessage.HasDetail)
                {
                    // When the fault carries FaultExceptionDetails, the localized message is used
                    // if present, otherwise the plain one, and the type named in the detail is
                    // rebuilt through a constructor taking that single string.
                    var faultException = faultMessage.GetDetail<global::MailboxRestore.Contracts.Exceptions.FaultExceptionDetails>();

                    _logger.ErrorException(ex, faultException.Message);

                    string exceptionMessage = string.IsNullOrEmpty(faultException.LocalizedExceptionMessage)
                        ? faultException.Message
                        : faultException.LocalizedExceptionMessage;

                    // Type.GetType with a name that is not assembly-qualified finds only types in
                    // the calling assembly or mscorlib; a null result, or a failed construction,
                    // falls through to a plain FaultException carrying the message.
                    Type exceptionType = Type.GetType(faultException.ExceptionType);

                    if (exceptionType != null)
                    {
                        Exception resultException = null;

                        try
                        {
                            resultException = (Exception)Activator.CreateInstance(exceptionType, new object[] { exceptionMessage });
                        }
                        catch (Exception e)
                        {
                            _logger.DebugException(e, "Could not create instance of exception type " + exceptionType.FullName);
                        }

                        if (resultException != null)
                        {
                            // Throwing from inside this catch does not reach the sibling catch
                            // below, so the rebuilt exception is not logged a second time.
                            throw resultException;
                        }
                    }

                    throw new FaultException(exceptionMessage);
                }

                _logger.ErrorException(ex, ex.Message);
                throw;
            }
            catch(Exception e)
            {
                _logger.ErrorException(e, e.Message);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "There are 3 types of possible exceptions; we just need to log them.")]
        private void KillOldMailboxRestoreHostsAndRestoreSessions()
        {
            // Every process on the machine with the host's name is killed, not only ones this
            // service started; each failure is logged and the kills are counted.
            var mailboxRestoreHosts = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(MailboxRestoreHostExe));
            if (mailboxRestoreHosts.Any())
            {
                var terminatedProcesses = 0;

                foreach (var mailboxRestoreHost in mailboxRestoreHosts)
                {
                    try
                    {
                        mailboxRestoreHost.Kill();
                        terminatedProcesses++;
                    }
                    catch (Exception ex)   
                    {
                        _logger.ErrorException(ex, "Failed to kill process '{0}' (ID: {1}).", MailboxRestoreHostExe, mailboxRestoreHost.Id);
                    }
                }

                _logger.Info("{0} out of {1} '{2}' processes have been terminated.", terminatedProcesses, mailboxRestoreHosts.Length, MailboxRestoreHostExe);
            }

            // WMI lists restore server processes by name whose command line does not contain
            // "default", and those are killed one by one. A failure in the query or the loop is
            // logged with the query text and ends this part of the cleanup.
            var query = string.Format(CultureInfo.InvariantCulture, "SELECT CommandLine, ProcessId FROM Win32_Process WHERE Name='{0}' AND NOT CommandLine LIKE '%{1}%'", "MailboxRestore.Restore.Server.exe", "default");
            try
            {
                var wmiWrapper = _wmiWrapperFactory.Create();
                var mapiServerProcesses = wmiWrapper.ExecuteQuery(query).ToArray();

                if (mapiServerProcesses.Any())
                {
                    var terminatedProcesses = 0;

                    foreach (var mapiServerProcess in mapiServerProcesses)
                    {
                        // ProcessId comes back as a WMI property value and is converted with the
                        // invariant culture before the process is looked up.
                        var processId = Convert.ToInt32(mapiServerProcess.GetPropertyValue("ProcessId"), CultureInfo.InvariantCulture);
                        var wmiProcess = Process.GetProcessById(processId);

                        try
                        {
                            wmiProcess.Kill();
                            terminatedProcesses++;
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorException(ex, "Failed to kill process '{0}' (ID: {1}).", "MailboxRestore.Restore.Server.exe", processId);
                        }
                    }

                    _logger.Info("{0} out of {1} '{2}' processes have been terminated.", terminatedProcesses, mapiServerProcesses.Length, "MailboxRestore.Restore.Server.exe");
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to execute WMI query:{0}{1}", Environment.NewLine, query);
            }
        }        

        /// <summary>
        /// The version the request names; where it names none, the version of the Exchange databases of
        /// its recovery point.
        /// </summary>
        public ExchangeServerVersion GetExchangeVersion(OpenExchangeDatabaseRequest request)
        {
            // An explicit version wins, and without a recovery point Unknown is returned as is;
            // only Unknown together with a recovery point leads to reading image headers.
            if (request.ExchangeVersion != ExchangeServerVersion.Unknown || string.IsNullOrEmpty(request.RecoveryPointId))
            {
                return request.ExchangeVersion;
            }

            return GetExchangeServerVersionFromRecoveryPoint(request.RecoveryPointId);
        }

        private ExchangeServerVersion GetExchangeServerVersionFromRecoveryPoint(string recoveryPointId)
        {
            // Headers are read image by image and the first one holding Exchange databases
            // decides, so a point whose third image has them reads three headers; when none has
            // them the result is Undefined, not Unknown.
            var recoveryPoint = _recoveryPointsProvider.GetRecoveryPoint(recoveryPointId, false);
            foreach (var volumeImage in recoveryPoint.VolumeImages)
            {
                var header = volumeImage.ReadHeader();
                if (header.VolumeImageComponents.HasExchangeDatabases)
                {
                    return header.VolumeImageComponents.ExchangeComponents.Version;
                }
            }
            return ExchangeServerVersion.Undefined;
        }

        private MrDatabaseClientInfo GetDatabaseClientInfo(Guid databaseId)
        {
            MrDatabaseClientInfo databaseClientInfo = null;
            lock (_databaseClientsLock)
            {
                // Lookup by database id under the lock; a missing id is logged and thrown as
                // MailboxRestoreHostNotFoundException, which every browse, search and restore call
                // that resolves a database passes on.
                databaseClientInfo = _databaseClients.Find(client => client.Database.Id == databaseId);
            }

            if (databaseClientInfo == null)
            {
                _logger.Error("Cannot find the specified database (ID: '{0}') in the list of opened databases.", databaseId);
                throw new MailboxRestoreHostNotFoundException(string.Format(CultureInfo.InvariantCulture, MailboxRestoreLocalization.CannotFindTheSpecifiedDatabase, databaseId));
            }

            return databaseClientInfo;
        }

        private static void VerifyRestoreJobRequest(MrRestoreJobRequest request)
        {
            // Rules: a named profile always. ActiveDirectory needs an entry with distinguished and
            // display names. Pst needs a primary file that, if existing, has a non-empty id and,
            // if new, a path; an optional overflow file follows the same rule. SeparatePst needs a
            // directory. Each destination needs at least one object to restore.
            if (request.Profile == null || string.IsNullOrWhiteSpace(request.Profile.Name))
            {
                throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionProfileShouldBeSpecified);
            }

            if (request.RestoreDestination == RestoreDestination.ActiveDirectory)
            {
                if (request.UserInfo == null || string.IsNullOrWhiteSpace(request.UserInfo.DistinguishedName) || string.IsNullOrWhiteSpace(request.UserInfo.DisplayName))
                {
                    throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionAddressBookEntryShouldBeSpecified);
                }
            }

            if (request.RestoreDestination == RestoreDestination.Pst)
            {
                if (request.PrimaryPstFile == null || (request.PrimaryPstFile.Exists && request.PrimaryPstFile.Id == Guid.Empty) || (!request.PrimaryPstFile.Exists && string.IsNullOrWhiteSpace(request.PrimaryPstFile.FilePath)))
                {
                    throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionPrimaryPstFileIsInvalid);
                }

                if (request.OverflowPstFile != null)
                {
                    if ((request.OverflowPstFile.Exists && request.OverflowPstFile.Id == Guid.Empty) || (!request.OverflowPstFile.Exists && string.IsNullOrWhiteSpace(request.OverflowPstFile.FilePath)))
                    {
                        throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionOverflowPstFileIsInvalid);
                    }
                }
            }

            if (request.RestoreDestination == RestoreDestination.SeparatePst)
            {
                if (string.IsNullOrWhiteSpace(request.PrimaryPstDirectory))
                {
                    throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionPrimaryPstFilesLocationIsInvalid);
                }
            }

            if (request.ObjectsToRestore == null || request.ObjectsToRestore.Count == 0)
            {
                throw new ArgumentException(MailboxRestoreLocalization.ArgumentExceptionObjectsToRestoreAreNotSpecified);
            }
        }

        private IDictionary<Guid, ObjectToRestoreCollection> AggregateObjectsToRestore(MrRestoreJobRequest request, MrRestoreStatus status, CancellationToken cancellationToken)
        {
            // Builds one collection per database. An entry without a mailbox number expands to
            // each mailbox with all its top-level folders, one with a mailbox but no folders
            // expands to all its folders, and one with folders is kept after each folder is
            // checked. Counts add MessageCount, or EstimatedMessageCount when that is null, so
            // folders of 25 and an estimated 40 add 65.
            var currentDatabaseId = Guid.Empty;
            MrDatabaseClientInfo databaseClientInfo = null;
            var otrs = new Dictionary<Guid, ObjectToRestoreCollection>();

            foreach (var otr in request.ObjectsToRestore)
            {
                cancellationToken.ThrowIfCancellationRequested();
                                 
                var databaseId = otr.DatabaseId;

                // Looks up the entry's host client, which throws for a database that is not open,
                // and creates that database's collection the first time its id appears.
                if (databaseId != currentDatabaseId || databaseClientInfo == null)
                {
                    databaseClientInfo = GetDatabaseClientInfo(databaseId);
                    if (!otrs.ContainsKey(databaseId))
                    {                       
                        otrs[databaseId] = new ObjectToRestoreCollection();
                    }
                }

                if (!otr.MailboxNumber.HasValue)
                {
                    var mailboxes = databaseClientInfo.WcfClient.GetMailboxes();
                    foreach (var mailbox in mailboxes)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var folders = databaseClientInfo.WcfClient.GetFolders(mailbox.MailboxNumber);
                        // Mailboxes with no folders are skipped entirely, adding no entry and no
                        // count.
                        if (folders.Any())
                        {
                            var selectedFolders = new FolderToRestoreCollection();
                            foreach (var folder in folders)
                            {
                                selectedFolders.Add(new FolderToRestore { FolderId = folder.FolderId, RestoreContent = true, RestorePartially = false });
                                status.TotalItemsCount += folder.MessageCount ?? folder.EstimatedMessageCount;
                            }

                            otrs[databaseId].Add(new ObjectToRestore { DatabaseId = databaseId, MailboxNumber = mailbox.MailboxNumber, Folders = selectedFolders });
                        }
                    }
                }
                else
                {
                    var folders = new List<MrFolder>(databaseClientInfo.WcfClient.GetFolders(otr.MailboxNumber.Value));
                    // Flattens the folder tree in place: each pass appends the children of folders
                    // that still have any and clears their Subfolders, until none remain. For A
                    // with children B and C, where B holds D, the list goes A; then A, B, C; then
                    // A, B, C, D.
                    while (folders.Any(f => f.Subfolders.Count > 0))
                    {
                        foreach (var folder in folders.ToArray())
                        {
                            if (folder.Subfolders.Count > 0)
                            {
                                folders.AddRange(folder.Subfolders);
                                folder.Subfolders.Clear();
                            }
                        }
                    }

                    if (otr.Folders == null || otr.Folders.Count == 0)
                    {
                        var selectedFolders = new FolderToRestoreCollection();
                        foreach (var folder in folders)
                        {
                            selectedFolders.Add(new FolderToRestore { FolderId = folder.FolderId, RestoreContent = true, RestorePartially = false });
                            status.TotalItemsCount += folder.MessageCount ?? folder.EstimatedMessageCount;
                        }

                        otrs[databaseId].Add(new ObjectToRestore { DatabaseId = databaseId, MailboxNumber = otr.MailboxNumber.Value, Folders = selectedFolders });
                    }
                    else
                    {
                        foreach (var ftr in otr.Folders)
                        {
                            // Requested folder ids are matched ordinally against the flattened
                            // list, so subfolders at any depth can be selected; an unknown id
                            // aborts the whole aggregation with InvalidOperationException.
                            var folder = folders.Find(f => f.FolderId.Equals(ftr.FolderId, StringComparison.Ordinal));
                            if (folder != null)
                            {
                                status.TotalItemsCount += folder.MessageCount ?? folder.EstimatedMessageCount;
                            }
                            else
                            {
                                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Could not find folder with identifier '0x{0}'. Mailbox number: {1}, database ID: '{2}'.", ftr.FolderId, otr.MailboxNumber.Value, databaseId));
                            }
                        }

                        // The caller's entry is kept as given, with its own RestoreContent and
                        // RestorePartially settings.
                        otrs[databaseId].Add(otr);
                    }
                }
            }

            return otrs;
        }
        #endregion
    }
}
