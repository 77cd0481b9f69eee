/*
 * Adds volume and path details to a virtual machine's application metadata, reached over WMI with
 * guest credentials. UpdateVolumeAssociationsAndPhysicalPaths builds a Win32 volume map through a
 * WMI wrapper, then appends mount points to volume display names and rewrites SQL and Exchange
 * file paths. Each path gets its volume name, a display copy and a form whose root the map
 * replaces. GetDefaultWmiWrapper picks the first non-loopback IPv4 address that accepts a WMI
 * connection, and StartGetApplicationMetadata uses that wrapper's host name to start Exchange or
 * SQL metadata collection. Failures are mostly recorded in ApplicationSupportStatus instead of
 * being thrown.
 */
namespace Replay.Core.Implementation.ApplicationSupport
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    using Core.Implementation.HyperV;
    using Core.Implementation.VSphere;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Common.Contracts.Metadata.Network;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.Sql.Base;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Logging;

    public class RemoteVolumeMetadataService : IRemoteVolumeMetadataService
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        private readonly IRemoteExchangeMetadataService _exchangeMetadataService;

        private readonly IRemoteSqlMetadataService _sqlMetadataService;

        public RemoteVolumeMetadataService(
            IWmiWrapperFactory wmiWrapperFactory,
            IRemoteExchangeMetadataService exchangeMetadataService,
            IRemoteSqlMetadataService sqlMetadataService)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
            _exchangeMetadataService = exchangeMetadataService;
            _sqlMetadataService = sqlMetadataService;
        }

        /// <summary>
        /// Updates volume associations and physical paths for exchange metadata and SQL metadata
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <param name="defaultWmiWrapper">The default wmi wrapper.</param>
        /// <param name="remoteCredentials">Guest credentials</param>
        /// <param name="win32VolumeMap">The win32 volume map.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Can be unexpected exception type")]
        public void UpdateVolumeAssociationsAndPhysicalPaths
            (AgentMetadata metadata, IWmiWrapper defaultWmiWrapper, MetadataCredentials remoteCredentials, IWin32VolumeMap win32VolumeMap)
        {
            // The cast sits outside the try block, so metadata that is not an
            // AgentMetadataVirtualMachine throws an InvalidCastException to the caller.
            var agentMetadata = (AgentMetadataVirtualMachine)metadata;

            try
            {
                // Without usable credentials, application support is disabled and the method
                // returns before any mapping; no error details are set.
                if (!AreCredentialsPresent(remoteCredentials))
                {
                    _logger.Warn("Credentials aren't present. Application support will be disabled for the '{0}'", metadata.AgentId);
                    agentMetadata.ApplicationSupportStatus.IsEnabled = false;
                    return;
                }

                if (win32VolumeMap == null)
                {
                    // A caller may pass no map; a fresh Win32VolumeMap is then built below.
                    win32VolumeMap = new Win32VolumeMap();
                }

                if (defaultWmiWrapper == null)
                {
                    _logger.Warn("Cannot resolve address for the '{0}' virtual machine. Volume associations and physical paths can't be updated", metadata.AgentId);
                    
                    // A null wrapper means the guest address could not be resolved; ESX machines
                    // get the vSphere message and all others the Hyper-V one. No paths are
                    // rewritten in this branch.
                    agentMetadata.ApplicationSupportStatus.ErrorDetails = metadata is AgentMetadataEsxVirtualMachine
                        ? new WCFClientBase.ServerError { Message = VSphereLocalization.ErrorVirtualMachineAddress }
                        : new WCFClientBase.ServerError { Message = HyperVLocalization.ErrorVirtualMachineAddress };
                }
                else
                {
                    // The map must be built before the three update steps, since each of them
                    // looks up volumes and replaces path roots through it.
                    win32VolumeMap.Build(defaultWmiWrapper, metadata);

                    UpdateDisplayNamesAndMountPoints(metadata, win32VolumeMap);
                    UpdateSqlMetadata(metadata, win32VolumeMap);
                    UpdateExchangeMetadata(metadata, win32VolumeMap);
                }

                // Reached both after a successful mapping and after the unresolved-address branch;
                // only the missing-credentials return and an exception skip it.
                agentMetadata.ApplicationSupportStatus.IsEnabled = true;
            }
            catch (Exception exception)
            {
                _logger.WarnException(exception, "Failed to map guest volumes.");
                // On an exception, IsEnabled keeps whatever value it had, and any updates already
                // applied to the metadata stay in place.
                agentMetadata.ApplicationSupportStatus.ErrorDetails = new WCFClientBase.ServerError(exception);
            }
        }

        public void TestSqlConnection(string address, MetadataCredentials metadataCredentials, string instanceName)
        {
            // The instance name and credentials are forwarded with their order swapped to match
            // the SQL service's signature, plus null as the last argument.
            _sqlMetadataService.TestSqlConnection(address, instanceName, metadataCredentials, null);
        }

        public Task<T> StartGetApplicationMetadata<T>(
            IWmiWrapper defaultWmiWrapper,
            IEnumerable<string> guestAddresses,
            MetadataCredentials metadataCredentials) where T : class, new()
        {
            // Collection starts only with usable credentials and a wrapper that has a host name;
            // otherwise the completed fallback task below is returned.
            if (AreCredentialsPresent(metadataCredentials))
            {
                if (defaultWmiWrapper == null || string.IsNullOrEmpty(defaultWmiWrapper.HostName))
                {
                    _logger.Warn("Guest host address is unavailable. Check whether virtual machine and integration tools are running.");
                }
                else
                {
                    // ExchangeMetadata selects the Exchange service and any other T goes to the
                    // SQL service. Because of the "as" cast, the result is null when the returned
                    // task's type is not Task<T>.
                    if (typeof(T) == typeof(ExchangeMetadata))
                    {
                        return _exchangeMetadataService.GetExchangeMetadataAsync(
                            defaultWmiWrapper.HostName,
                            guestAddresses,
                            metadataCredentials) as Task<T>;
                    }

                    return _sqlMetadataService.GetSqlMetadataAsync(defaultWmiWrapper.HostName, metadataCredentials, null) as Task<T>;
                }
            }

            // Fallback result: an already completed task holding a new T built with its
            // parameterless constructor.
            var tcs = new TaskCompletionSource<T>();
            tcs.SetResult(new T());

            return tcs.Task;
        }

        public IWmiWrapper GetDefaultWmiWrapper(NetworkAdapterCollection networkAdapters, BaseCredentials credentials)
        {
            // Every IP address of every adapter is flattened into one sequence and tried in
            // adapter order.
            return this.GetDefaultWmiWrapper(networkAdapters.SelectMany(x => x.IPAddresses.Cast<string>()), credentials);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need here")]
        public IWmiWrapper GetDefaultWmiWrapper(IEnumerable<string> addresses, BaseCredentials credentials)
        {
            var addressList = addresses.ToList();
            foreach (var ipAddress in addressList
                .Select(x => IPAddress.Parse(x))
                .Where(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)))
            {
                // Any exception from creating or validating a wrapper is swallowed and the next
                // address is tried; with null credentials each attempt fails here and the method
                // ends up returning null.
                try
                {
                    var wmiWrapper = _wmiWrapperFactory.Create(
                        ipAddress.ToString(),
                        credentials.UserName,
                        credentials.PasswordDecrypted,
                        "\\root\\cimv2",
                        AuthenticationLevel.PacketPrivacy);

                    // The first wrapper whose connection validates is returned and later addresses
                    // are not tried.
                    if (wmiWrapper.ValidateConnect())
                    {
                        return wmiWrapper;
                    }
                }
                catch
                {}
            }

            // The warning is logged only when credentials were given and at least one address
            // existed; null is returned either way.
            if (credentials != null && addressList.Any())
            {
                _logger.Warn(
                    "Cannot get default WMI wrapper for any of the addresses {0}.",
                    string.Join(", ", addressList));
            }

            return null;
        }

        private static bool AreCredentialsPresent(MetadataCredentials metadataCredentials)
        {
            // True when the default or the Exchange credentials have both a non-empty user name
            // and password, or when any SQL credentials object is present, whatever its contents.
            return metadataCredentials != null &&
                   ((metadataCredentials.DefaultCredentials != null &&
                     !string.IsNullOrEmpty(metadataCredentials.DefaultCredentials.UserName) &&
                     !string.IsNullOrEmpty(metadataCredentials.DefaultCredentials.PasswordDecrypted)) ||
                    (metadataCredentials.ExchangeCredentials != null &&
                     !string.IsNullOrEmpty(metadataCredentials.ExchangeCredentials.UserName) &&
                     !string.IsNullOrEmpty(metadataCredentials.ExchangeCredentials.PasswordDecrypted)) ||
                    metadataCredentials.SqlCredentials != null);
        }

        /// <summary>
        /// For each volume that the map gives display names for, every name is added to MountPoints
        /// without trailing backslashes, and the display name gets the first one appended. Example:
        /// volume "Volume1" with "E:\" gains mount point "E:" and becomes "Volume1 (E:\)", because
        /// the trimmed value in the lambda does not change the list.
        /// </summary>
        private static void UpdateDisplayNamesAndMountPoints(AgentMetadata metadata, IWin32VolumeMap volumeMap)
        {
            foreach (var volume in metadata.Volumes)
            {
                var methodInputMountPoints = volumeMap.FindWin32VolumeDisplayNames(volume).ToList();

                if (methodInputMountPoints.Any())
                {
                    methodInputMountPoints.ForEach(x =>
                    {
                        x = x.TrimEnd('\\');
                        volume.MountPoints.Add(x);
                    });

                    string displayText = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", volume.DisplayName, methodInputMountPoints.First());
                    volume.DisplayName = displayText;
                    // Both the volume's DisplayName and its Name.DisplayName get the same text so
                    // they stay in step.
                    volume.Name.DisplayName = displayText;
                }
            }
        }

        private static void UpdateSqlMetadata(AgentMetadata metadata, IWin32VolumeMap volumeMap)
        {
            SqlMetadata sqlMetadata = metadata.SqlMetadata;
            if (sqlMetadata == null)
            {
                return;
            }

            foreach (Instance instance in sqlMetadata.Instances)
            {
                // The install path is not trimmed: its volume and display copy come from the raw
                // path before the root is replaced.
                instance.InstallVolume = volumeMap.FindVolumeName(instance.InstallPath);
                instance.DisplayInstallPath = instance.InstallPath;
                instance.InstallPath = volumeMap.ReplacePathRoot(instance.InstallPath);

                foreach (Database database in instance.Databases)
                {
                    // Data files from all file groups of the database are flattened into one
                    // sequence.
                    foreach (DataFile dataFile in database.FileGroups.SelectMany(fileGroup => fileGroup.DataFiles))
                    {
                        // The volume is looked up on the raw path; trimming happens afterwards, so
                        // the display path and the replaced path use the trimmed form.
                        dataFile.PathVolume = volumeMap.FindVolumeName(dataFile.Path);
                        dataFile.Path = TrimFilePath(dataFile.Path);
                        dataFile.DisplayPath = dataFile.Path;
                        dataFile.Path = volumeMap.ReplacePathRoot(dataFile.Path);
                    }

                    foreach (LogFile logFile in database.LogFiles)
                    {
                        // Log files go through the same steps as data files: volume from the raw
                        // path, then trim, display copy and root replacement.
                        logFile.PathVolume = volumeMap.FindVolumeName(logFile.Path);
                        logFile.Path = TrimFilePath(logFile.Path);
                        logFile.DisplayPath = logFile.Path;
                        logFile.Path = volumeMap.ReplacePathRoot(logFile.Path);
                    }
                }
            }
        }

        private static void UpdateExchangeMetadata(AgentMetadata metadata, IWin32VolumeMap volumeMap)
        {
            // Nothing is changed unless an Exchange server is present.
            if (metadata.ExchangeMetadata == null || metadata.ExchangeMetadata.ExchangeServer == null)
            {
                return;
            }

            var server = metadata.ExchangeMetadata.ExchangeServer;

            server.InstallVolume = volumeMap.FindVolumeName(server.InstallPath);
            server.DataVolume = volumeMap.FindVolumeName(server.DataPath);
            // Display copies are taken from the server paths, whose roots are never replaced here,
            // unlike storage group and mail store paths.
            server.DisplayInstallPath = server.InstallPath;
            server.DisplayDataPath = server.DataPath;

            // Exchange 2007 with legacy storage groups maps paths per storage group and its mail
            // stores. Any other version, or 2007 without storage groups, falls to the server-level
            // mail stores.
            if (server.Version == ExchangeServerVersion.Exchange_2007 && server.LegacyStorageGroups != null)
            {
                foreach (var storageGroup in server.LegacyStorageGroups)
                {
                    storageGroup.SystemVolume = volumeMap.FindVolumeName(storageGroup.SystemPath);
                    storageGroup.LogVolume = volumeMap.FindVolumeName(storageGroup.LogFilePath);
                    storageGroup.DisplayLogFilePath = storageGroup.LogFilePath;
                    storageGroup.DisplaySystemPath = storageGroup.SystemPath;
                    storageGroup.LogFilePath = volumeMap.ReplacePathRoot(storageGroup.LogFilePath);
                    storageGroup.SystemPath = volumeMap.ReplacePathRoot(storageGroup.SystemPath);

                    foreach (var mailStore in storageGroup.MailStores)
                    {
                        mailStore.ExchangeDatabaseVolume = volumeMap.FindVolumeName(mailStore.ExchangeDatabasePath);
                        mailStore.DisplayExchangeDatabasePath = mailStore.ExchangeDatabasePath;
                        mailStore.ExchangeDatabasePath = volumeMap.ReplacePathRoot(mailStore.ExchangeDatabasePath);
                    }
                }

                // An X86 guest OS gives an I386 platform and every other architecture gives Amd64;
                // this is set only in the Exchange 2007 branch.
                metadata.ExchangeMetadata.ExchangeServer.Platform = metadata.OSArchitecture == ProcessorArchitecture.X86 ?
                    Common.Contracts.Win32Api.PeFilePlatform.I386 :
                    Common.Contracts.Win32Api.PeFilePlatform.Amd64;

                if (!metadata.ExchangeMetadata.IsSupportedVersion || !metadata.ExchangeMetadata.IsSupportedPlatform)
                {
                    // An unsupported version or platform replaces the Exchange metadata with an
                    // empty instance, discarding the paths mapped above.
                    metadata.ExchangeMetadata = new ExchangeMetadata();
                }
            }
            else if (server.MailStores != null)
            {
                foreach (var mailStore in server.MailStores)
                {
                    // Each path's volume and display copy are taken before its root is replaced,
                    // so the display values keep the guest's original paths.
                    mailStore.SystemVolume = volumeMap.FindVolumeName(mailStore.SystemPath);
                    mailStore.LogVolume = volumeMap.FindVolumeName(mailStore.LogFilePath);
                    mailStore.ExchangeDatabaseVolume = volumeMap.FindVolumeName(mailStore.ExchangeDatabasePath);
                    mailStore.DisplayExchangeDatabasePath = mailStore.ExchangeDatabasePath;
                    mailStore.DisplayLogFilePath = mailStore.LogFilePath;
                    mailStore.DisplaySystemPath = mailStore.SystemPath;
                    mailStore.ExchangeDatabasePath = volumeMap.ReplacePathRoot(mailStore.ExchangeDatabasePath);
                    mailStore.LogFilePath = volumeMap.ReplacePathRoot(mailStore.LogFilePath);
                    mailStore.SystemPath = volumeMap.ReplacePathRoot(mailStore.SystemPath);
                }
            }
        }

        /// <summary>
        /// Removes an extended-length "\\?\" prefix, matched case-insensitively, and any trailing
        /// backslashes. Null or whitespace input is returned unchanged. Example: "\\?\D:\Data\"
        /// becomes "D:\Data".
        /// </summary>
        private static string TrimFilePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Remove(0, 4);
            }

            return path.TrimEnd('\\');
        }
    }
}
