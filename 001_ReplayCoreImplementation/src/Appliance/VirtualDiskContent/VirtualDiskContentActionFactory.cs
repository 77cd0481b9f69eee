/*
 * Builds the action that installs one appliance volume type's content onto a numbered Windows
 * disk. The constructor stores the injected services and gets the storage objects provider once
 * from its factory, so every action this instance creates shares that one provider.
 * CreateContentAction switches on the parameters' volume type and builds the matching action. Each
 * action gets only the services it uses, plus the caller's cancellation token and disk name, and a
 * content request holding the disk number and the unchanged parameters. Any volume type not
 * handled by the switch throws ContentActionException.
 */
using System.Globalization;
using System.Threading;

using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi.BootConfiguration;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Contracts.Repositories;

using Replay.Common.Contracts.Win32Api;
using Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Appliance;

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent
{
	public class VirtualDiskContentActionFactory : IVirtualDiskContentActionFactory
	{
		#region Constants

		/// <summary>
		/// Slot {0} is the root folder, {1} the repository name and {2} the disk name; for example
		/// "DLDisks", "Repo1" and "3" give C:\DLDisks\Repo1\disk_3.
		/// </summary>
		private const string ApplianceRepositoryPathTemplate = @"C:\{0}\{1}\disk_{2}";

		#endregion Constants

		#region Fields

		/// <summary>
		/// Contains components which needed to perform different actions like BackupContentAction
		/// </summary>
		private readonly IDvmRepositoryService _dvmRepositoryService;
		private readonly IRepositoriesProvider _repositoriesProvider;
		private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;
		private readonly IBootConfigurationService _bootConfigurationService;
		private readonly IWin32 _win32;
		private readonly IRasrContentHelper _rasrContentHelper;
		private readonly IApplianceProvisioningVolumeConfigurationManager _applianceProvisioningVolumeConfigurationManager;
		private readonly IMsftStorageMetadataService _msftStorageMetadataService;

		#endregion Fields

		#region Constructor

		public VirtualDiskContentActionFactory(
			IWin32 win32,
			IBootConfigurationService bootConfigurationService,
			IDvmRepositoryService dvmRepositoryService,
			IMsftStorageObjectsProviderFactory storageObjectsProviderFactory,
			IRepositoriesProvider repositoriesProvider,
			IRasrContentHelper rasrContentHelper,
			IMsftStorageMetadataService msftStorageMetadataService,
			IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager )
		{
			this._win32 = win32;
			this._bootConfigurationService = bootConfigurationService;
			this._dvmRepositoryService = dvmRepositoryService;
			this._repositoriesProvider = repositoriesProvider;
			this._rasrContentHelper = rasrContentHelper;
			this._applianceProvisioningVolumeConfigurationManager = applianceProvisioningVolumeConfigurationManager;
			this._msftStorageMetadataService = msftStorageMetadataService;
			// The provider is resolved here once rather than per call, so the same object is
			// passed to every action this factory creates.
			this._msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
		}

		#endregion Constructor

		#region IVirtualDiskContentActionFactory implementation

		/// <summary>
		/// Creates the content action
		/// </summary>
		/// <param name="diskNumber">The windows disk number for partition creation</param>
		/// <param name="diskName">The label</param>
		/// <param name="parameters">The virtual disk action, contains needed parameters</param>
		/// <param name="cancellationToken">Cancellation Token</param>
		/// <returns>Action that can be performed</returns>
		public virtual IVirtualDiskContentAction CreateContentAction( uint diskNumber, string diskName, VirtualDiskContentParameters parameters, CancellationToken cancellationToken )
		{
			// The volume type chooses both the action class and the request type, while the
			// parameters object itself is passed on as ContentParameters in every case.
			switch ( parameters.ApplianceVolumeType )
			{
				case ApplianceVolumeTypes.Rasr:
					// The soft cast means parameters that are not RasrContentParameters give
					// isUsbKey false and a normal RASR install request rather than an exception.
					var rasrContentParameters = parameters as RasrContentParameters;
					bool isUsbKey = rasrContentParameters != null && rasrContentParameters.IsRasrUsbKey;

					return new Actions.RasrContentAction( this._applianceProvisioningVolumeConfigurationManager, this._msftStorageObjectsProvider, this._win32, this._bootConfigurationService, this._rasrContentHelper, this._msftStorageMetadataService, cancellationToken, diskName )
					{
						ContentRequest = isUsbKey ? ( InstallContentRequestBase )new InstallUsbKeyContentRequest
						{
							// Only the repository request sets an access path; the RASR, USB key,
							// backup and virtual standby requests all leave it null.
							AccessPath = null,
							ContentParameters = parameters,
							DiskNumber = diskNumber

						} : new InstallRasrContentRequest
						{
							AccessPath = null,
							ContentParameters = parameters,
							DiskNumber = diskNumber
						}
					};
				case ApplianceVolumeTypes.Repository:
					// A direct cast is used here, so a Repository type whose parameters are not
					// RepositoryContentParameters throws InvalidCastException before any action is
					// built.
					var repositoryParameters = ( RepositoryContentParameters )parameters;

					// Only the repository action gets the repository services, and its request
					// path is built from the repository name and this disk name through
					// ApplianceRepositoryPathTemplate.
					return new Actions.RepositoryContentAction( this._applianceProvisioningVolumeConfigurationManager, this._msftStorageObjectsProvider, this._dvmRepositoryService, this._repositoriesProvider, this._msftStorageMetadataService, cancellationToken, diskName )
					{
						ContentRequest = new InstallRepositoryContentRequest
						{
							// "DLDisks" is constant so we need to hard code it
							AccessPath = string.Format( CultureInfo.InvariantCulture, ApplianceRepositoryPathTemplate, "DLDisks", repositoryParameters.RepositoryName, diskName ),
							ContentParameters = parameters,
							DiskNumber = diskNumber
						}
					};
				// Windows backup content needs only the provisioning manager, storage provider and
				// metadata service, with no boot configuration or repository services.
				case ApplianceVolumeTypes.WindowsBackup:
					return new Actions.BackupContentAction( this._applianceProvisioningVolumeConfigurationManager, this._msftStorageObjectsProvider, this._msftStorageMetadataService, cancellationToken, diskName )
					{
						ContentRequest = new InstallWindowsBackupContentRequest
						{
							AccessPath = null,
							ContentParameters = parameters,
							DiskNumber = diskNumber
						}
					};
				// Virtual standby content is built from the same three services as the backup
				// action and differs only in its action and request types.
				case ApplianceVolumeTypes.VirtualStandby:
					return new Actions.VirtualStandbyContentAction( this._applianceProvisioningVolumeConfigurationManager, this._msftStorageObjectsProvider, this._msftStorageMetadataService, cancellationToken, diskName )
					{
						ContentRequest = new InstallVirtualStandbyContentRequest
						{
							AccessPath = null,
							ContentParameters = parameters,
							DiskNumber = diskNumber
						}
					};
				default:
					// The localized name of the unhandled volume type is put into the error text,
					// formatted with ApplianceLocalization.Culture.
					string errorText = SafeFormatter.Format( ApplianceLocalization.Culture, ApplianceLocalization.UnknownActionTypeError, parameters.ApplianceVolumeType.ToLocalizedString() );
					throw new ContentActionException( errorText );
			}
		}

		#endregion IVirtualDiskContentActionFactory implementation
	}
}
