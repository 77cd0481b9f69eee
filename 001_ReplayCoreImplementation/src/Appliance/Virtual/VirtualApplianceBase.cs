/*
 * Shared base for hypervisor-specific virtual appliances. Subclasses supply the disk operations,
 * the free-space query, the size limit and the default storage location. The base holds the
 * account-information provider, the storage metadata service and the shutdown token that
 * subclasses use. The appliance identifier is fetched lazily through the identifier-provider
 * factory the first time BiosSerialNumber is read, then reused as the prefix of every name built
 * by GenerateVirtualDiskName. Storage-location and hypervisor-account lookups go through the
 * account-information provider and throw InvalidOperationException when the result is missing or
 * of the wrong type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using Replay.Common.Contracts.Appliance.Virtual.Provisioning;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Appliance.Virtual
{
    internal abstract class VirtualApplianceBase : IVirtualAppliance
    {
        /// <summary>
        /// The placeholders are the appliance identifier, the disk name and the extension. The
        /// extension follows "vadisk" with no separator added, so ("ABC", "data1", ".vhdx") formats
        /// to "ABC.data1.vadisk.vhdx".
        /// </summary>
        protected const string VirtualApplianceDiskNamePattern = @"{0}.{1}.vadisk{2}";
        private readonly IVirtualApplianceIdentifierProviderFactory _virtualApplianceIdentifierProviderFactory;

        protected VirtualApplianceBase(
            IVirtualApplianceIdentifierProviderFactory virtualApplianceIdentifierProviderFactory,
            IHypervisorAccountInformationProvider accountInformationProvider,
            IMsftStorageMetadataService msftStorageMetadataService,
            CancellationToken shutdownCancellationToken)
        {
            AccountInformationProvider = accountInformationProvider;
            MsftStorageMetadataService = msftStorageMetadataService;
            ShutdownCancellationToken = shutdownCancellationToken;
            _virtualApplianceIdentifierProviderFactory = virtualApplianceIdentifierProviderFactory;
            // Deferring the lookup keeps the constructor from touching the identifier-provider
            // factory; the first read of BiosSerialNumber does that instead.
            _biosSerialNumber = new Lazy<string>(GetCurrentApplianceBiosId);
        }

        public abstract ulong ApplianceDiskSizeLimitInBytes { get; }

        public abstract VirtualApplianceDiskDescriptorBase AddDisk(VirtualApplianceVirtualDiskCreationParameters parameters);

        public abstract void DeleteDisk(VirtualApplianceDiskDescriptorBase virtualApplianceDiskDescriptorBase);

        public abstract VirtualApplianceDiskDescriptorCollection GetDisksAttachedToVirtualAppliance();

        public abstract VirtualApplianceDiskDescriptorCollection GetDisksInVirtualApplianceStorageLocations();

        public abstract ulong GetFreeSpace(VirtualApplianceStorageLocationBase storageLocation);

        /// <summary>
        /// A Lazy&lt;string&gt; built from a value factory uses ExecutionAndPublication, so
        /// GetCurrentApplianceBiosId runs at most once even with concurrent readers. An exception
        /// it throws is cached and rethrown on later reads.
        /// </summary>
        public string BiosSerialNumber => _biosSerialNumber.Value;

        protected IHypervisorAccountInformationProvider AccountInformationProvider { get; private set; }
        protected IMsftStorageMetadataService MsftStorageMetadataService { get; private set; }
        protected CancellationToken ShutdownCancellationToken { get; private set; }

        [NotNull]
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        [NotNull]
        protected ILogger Logger => _logger;

        [NotNull]
        private readonly Lazy<string> _biosSerialNumber;

        public VirtualApplianceStorageLocationBase InitializeDefaultStorageLocation()
        {
            var defaultLocation = GetDefaultStorageLocationInternal();
            // A subclass returning null means there is no default location, so nothing is
            // registered with the provider.
            if (defaultLocation == null)
            {
                return null;
            }
            // Matching uses Equals rather than Id. When a match exists, the provider's stored
            // instance is returned instead of the freshly built one.
            var defaultLocationInformation = AccountInformationProvider.GetAvailableStorageLocations().FirstOrDefault(sl => sl.Equals(defaultLocation));
            if (defaultLocationInformation != null)
            {
                Logger.Trace("Default storage location already initialized: {0}", defaultLocationInformation.ToString());
                return defaultLocationInformation;
            }
            Logger.Debug("Adding a default storage location: {0}", defaultLocation.ToString());
            AccountInformationProvider.AddStorageLocation(defaultLocation);
            return defaultLocation;
        }

        protected abstract VirtualApplianceStorageLocationBase GetDefaultStorageLocationInternal();

        protected T GetVirtualApplianceStorageLocation<T>(Guid storageLocationId)
            where T : class
        {
            var storageLocations = AccountInformationProvider.GetAvailableStorageLocations();
            // SingleOrDefault throws if two locations share the Id. A location with that Id but
            // not of type T becomes null through the as cast and is reported as not found.
            var storageLocation = storageLocations.SingleOrDefault(sl => sl.Id == storageLocationId) as T;
            if (storageLocation == null)
            {
                var errorMessage = SafeFormatter.Format(VirtualApplianceLocalization.Culture,
                    VirtualApplianceLocalization.StorageLocationNotFoundError, storageLocationId);
                throw new InvalidOperationException(errorMessage);
            }

            return storageLocation;
        }

        protected T GetHypervisorAccountInformation<T>()
            where T : class
        {
            // The as cast turns both a missing result and one of another hypervisor's type into
            // null, so both cases throw below.
            var hypervisorInformation = AccountInformationProvider.GetHypervisorAccountInformation() as T;

            if (hypervisorInformation == null)
            {
                throw new InvalidOperationException(VirtualApplianceLocalization.InvalidHypervisorAccountInformationError);
            }

            return hypervisorInformation;
        }

        protected string GenerateVirtualDiskName(string diskName, string extension)
        {
            return string.Format(CultureInfo.InvariantCulture, VirtualApplianceDiskNamePattern, BiosSerialNumber, diskName, extension);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "This is not a property")]
        private string GetCurrentApplianceBiosId()
        {
            // A new provider is obtained on each call; the factory picks it from the cached
            // virtual machine type.
            var provider = _virtualApplianceIdentifierProviderFactory.GetProvider();
            var applianceId = provider.GetVirtualApplianceId();
            Logger.Debug("The virtual appliance ID = '{0}'", applianceId);
            return applianceId;
        }
    }
}
