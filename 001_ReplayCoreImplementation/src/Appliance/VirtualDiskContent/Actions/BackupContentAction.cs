using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Win32;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
    /// <summary>
    /// Provisions the RASR image file on recovery partition
    /// </summary>
    /// <seealso cref="Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions.BaseContentAction" />
    public sealed class BackupContentAction : BaseContentAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BackupContentAction" /> class.
        /// </summary>
        /// <param name="applianceProvisioningVolumeConfigurationManager">The appliance provisioning volume configuration manager.</param>
        /// <param name="msftStorageObjectsProvider">The MSFT storage objects provider.</param>
        /// <param name="msftStorageMetadataService">The MSFT storage metadata service.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="diskName">Name of the virtual disk container on the appliance.</param>
        public BackupContentAction(IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager,
            IMsftStorageObjectsProvider msftStorageObjectsProvider,
            IMsftStorageMetadataService msftStorageMetadataService,
            CancellationToken cancellationToken,
            string diskName)
            : base(msftStorageObjectsProvider, msftStorageMetadataService, applianceProvisioningVolumeConfigurationManager, cancellationToken, diskName)
        {
        }
    }
}
