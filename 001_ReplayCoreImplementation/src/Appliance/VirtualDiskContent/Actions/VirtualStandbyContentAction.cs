using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Storage;
using Replay.Core.Contracts.Appliance.VirtualDiskContent;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Implementation.Appliance.VirtualDiskContent.Actions
{
    /// <summary>
    /// Defines a contract for an content action that configures virtual standby virtual disk.
    /// </summary>
    public sealed class VirtualStandbyContentAction : BaseContentAction
    {
        /// <summary>
        /// Creates an instance of <see cref="VirtualStandbyContentAction"/>.
        /// </summary>
        /// <param name="applianceProvisioningVolumeConfigurationManager"><see cref="IApplianceProvisioningVolumeConfigurationManager"/> for updating appliance volume configuration.</param>
        /// <param name="msftStorageObjectsProvider"><see cref="IMsftStorageObjectsProvider"/> to obtain disk related <see cref="IStorageObject"/>s.</param>
        /// <param name="msftStorageMetadataService"><see cref="IMsftStorageMetadataService"/> to obtain in-memory and persistent metadata from appliance disk.</param>
        /// <param name="cancellationToken">Cancellation token to cancel execution of content action.</param>
        /// <param name="diskName">Name of disk that this action related to.</param>
        public VirtualStandbyContentAction(IApplianceProvisioningVolumeConfigurationManager applianceProvisioningVolumeConfigurationManager, IMsftStorageObjectsProvider msftStorageObjectsProvider,
                                           IMsftStorageMetadataService msftStorageMetadataService, CancellationToken cancellationToken, string diskName)
            : base(msftStorageObjectsProvider, msftStorageMetadataService, applianceProvisioningVolumeConfigurationManager, cancellationToken, diskName)
        {
        }
    }
}
