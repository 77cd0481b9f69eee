namespace Replay.Core.Implementation.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;

    /// <summary>
    /// The metadata of the machine the Core runs on. The Core id is made once and kept in the
    /// configuration, so it stays the same across restarts; everything else is read from the
    /// machine on each call (callers cache it).
    /// </summary>
    public class CoreMetadataService : ICoreMetadataService
    {
        /// <summary>
        /// The id is stored under this name; changing it gives existing Cores a new id on their
        /// next start.
        /// </summary>
        public const string CoreIdSettingName = "CoreId";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IConfigurationService _configurationService;
        private readonly ICommonMetadataService _commonMetadataService;
        private readonly IMountPointSelectorService _mountPointSelectorService;
        private readonly object _sync = new object();
        private Guid _coreId;

        public CoreMetadataService(IConfigurationService configurationService, ICommonMetadataService commonMetadataService, IMountPointSelectorService mountPointSelectorService)
        {
            _configurationService = configurationService;
            _commonMetadataService = commonMetadataService;
            _mountPointSelectorService = mountPointSelectorService;
        }

        /// <summary>
        /// Whether the Core runs inside Windows PE (the boot environment of a bare metal restore),
        /// which marks itself with the MiniNT key of the system control set.
        /// </summary>
        public static bool IsRunningOnWinPE()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT"))
                {
                    // OpenSubKey gives null when the key does not exist.
                    return key != null;
                }
            }
            catch (System.Security.SecurityException)
            {
                // Without rights to read the key, the Core is taken as not running in Windows PE.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public Guid CoreId
        {
            get
            {
                // Held across read, create and write so that two first callers cannot each store a
                // different id.
                lock (_sync)
                {
                    // Guid.Empty means not loaded yet; a stored empty id is treated as missing and
                    // replaced.
                    if (_coreId == Guid.Empty)
                    {
                        Guid storedId;
                        if (!_configurationService.TryReadSingleSetting(CoreIdSettingName, out storedId) || storedId == Guid.Empty)
                        {
                            storedId = Guid.NewGuid();
                            // Written before it is cached: if the write throws, _coreId stays
                            // empty and the next call tries again.
                            _configurationService.WriteSingleSetting(CoreIdSettingName, storedId);
                            Logger.Info("New Core id {0} stored", storedId);
                        }

                        _coreId = storedId;
                    }

                    return _coreId;
                }
            }
        }

        public CoreMetadata GetCurrent(CancellationToken cancellationToken)
        {
            // Cancellation is checked only here; once started, the rest runs to the end.
            cancellationToken.ThrowIfCancellationRequested();
            var metadata = new CoreMetadata
            {
                CoreId = CoreId,
                HostName = GetHostName(),
                Version = GetVersion(),
                OSVersion = Environment.OSVersion.VersionString,
                OSPath = Environment.SystemDirectory,
                OSArchitecture = Environment.Is64BitOperatingSystem ? ProcessorArchitecture.X64 : ProcessorArchitecture.X86,
                IPAddresses = GetIpAddresses(),
                VirtualMachineType = VirtualMachineType.None,
                Volumes = new VolumesCollection(_mountPointSelectorService.GetVolumesWithMountPoints().ToList())
            };
            // Runs last, so the adapters, processors, memory and IP addresses it sets (addresses
            // of connected adapters only) are the ones returned.
            _commonMetadataService.GetCommonMetadata(metadata);
            return metadata;
        }

        public CoreBasicMetadata GetCurrentBasic()
        {
            return new CoreBasicMetadata
            {
                Id = CoreId,
                HostName = GetHostName(),
                Version = GetVersion()
            };
        }

        public CoreSummaryMetadata GetCurrentSummary(CancellationToken cancellationToken)
        {
            // Reads the full metadata, with the same cost as GetCurrent.
            var metadata = GetCurrent(cancellationToken);
            return new CoreSummaryMetadata
            {
                HostName = metadata.HostName,
                OSVersion = metadata.OSVersion,
                OSPath = metadata.OSPath,
                PhysicalMemory = metadata.PhysicalMemory,
                Volumes = metadata.Volumes,
                Disks = metadata.Disks,
                OSArchitecture = metadata.OSArchitecture,
                OSSupportsDeduplication = metadata.OSSupportsDeduplication,
                IsSingleInstanceStorageSupported = metadata.IsSingleInstanceStorageSupported,
                VirtualMachineType = metadata.VirtualMachineType
            };
        }

        private static Version GetVersion()
        {
            // The version of this assembly, not of the hosting process.
            return typeof(CoreMetadataService).Assembly.GetName().Version;
        }

        /// <summary>
        /// The fully qualified name when the name service knows one, else the machine name.
        /// </summary>
        private static string GetHostName()
        {
            try
            {
                // Only a SocketException falls back to the machine name; other exceptions
                // propagate.
                var hostName = Dns.GetHostEntry(Environment.MachineName).HostName;
                if (!string.IsNullOrEmpty(hostName))
                {
                    return hostName;
                }
            }
            catch (SocketException exception)
            {
                Logger.Debug("The host name of the Core cannot be resolved: {0}", exception.Message);
            }

            return Environment.MachineName;
        }

        private static IPAddressesCollection GetIpAddresses()
        {
            try
            {
                return new IPAddressesCollection(NetworkInterface.GetAllNetworkInterfaces()
                                       .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                                       .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                                       .Select(x => x.Address)
                                       .Where(x => x.AddressFamily == AddressFamily.InterNetwork || x.AddressFamily == AddressFamily.InterNetworkV6)
                                       .Select(x => x.ToString())
                                       .Distinct()
                                       .Select(x => new Replay.Common.Contracts.ApplicationId.IPAddress { Address = x })
                                       .ToList());
            }
            catch (NetworkInformationException exception)
            {
                Logger.WarnException(exception, "The addresses of the Core cannot be read");
                return new IPAddressesCollection();
            }
        }
    }
}
