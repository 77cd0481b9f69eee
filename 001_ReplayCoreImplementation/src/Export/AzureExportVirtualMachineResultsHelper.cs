/*
 * Checks for and removes a virtual machine left in Azure by an agent export. Each public call
 * first resolves cloud credentials from the export location, then tries to attach to the exported
 * machine using recovery point metadata for the agent. A failed attach counts as "no machine", so
 * the check returns false and the clear does nothing. The metadata comes from the newest recovery
 * point holding one of the exported volumes, falling back to the agent's latest recovery point
 * metadata.
 */
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Cloud;
using Replay.ServiceHost.Contracts.Services;
using System;
using System.Linq;

namespace Replay.Core.Implementation.Export
{
    public class AzureExportVirtualMachineResultsHelper : IAzureExportVirtualMachineResultsHelper
    {
        private readonly IAgentsRecoveryPointsProvider _agentsRecoveryPointsProvider;
        private readonly ICloudService _cloudService;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IWindowsAzureVirtualMachineFactory _azureVirtualMachineFactory;
        private readonly IServicesContainer _servicesContainer;

        public AzureExportVirtualMachineResultsHelper(IAgentsRecoveryPointsProvider agentsRecoveryPointsProvider, ICloudService cloudService, IRecoveryPointsProvider recoveryPointsProvider, IWindowsAzureVirtualMachineFactory azureVirtualMachineFactory, IServicesContainer servicesContainer)
        {
            _agentsRecoveryPointsProvider = agentsRecoveryPointsProvider;
            _cloudService = cloudService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _azureVirtualMachineFactory = azureVirtualMachineFactory;
            _servicesContainer = servicesContainer;
        }

        /// <summary>
        /// Only a successful attach yields true; a non-Azure location still throws, since
        /// credentials are resolved outside the attach error handling.
        /// </summary>
        public bool CheckAzureExportFilesExist(AgentExportConfiguration agentExportConfiguration)
        {
            CloudCredentials cloudCredentials = GetCloudCredentials(agentExportConfiguration.Location);

            return GetVirtualMachine(agentExportConfiguration, cloudCredentials) != null;
        }

        public void ClearAzureExportFiles(AgentExportConfiguration agentExportConfiguration)
        {
            CloudCredentials cloudCredentials = GetCloudCredentials(agentExportConfiguration.Location);

            // The attached machine is disposed after removal, and a null result passes through the
            // using block without a call to Remove.
            using (var vm = GetVirtualMachine(agentExportConfiguration, cloudCredentials))
            {
                if (vm != null)
                {
                    vm.Remove();
                }
            }
        }

        /// <summary>
        /// Rejects any location that is not an Azure location, which is what lets GetVirtualMachine
        /// cast the location without checking.
        /// </summary>
        private CloudCredentials GetCloudCredentials(VirtualMachineLocation location)
        {
            IWindowsAzureVirtualMachineLocation azureLocation = location as IWindowsAzureVirtualMachineLocation;
            if (azureLocation == null)
            {
                throw new InvalidOperationException(ExportLocalization.ExportVirtualMachineResultsHelper_OperationIsNotAvailable);
            }

            var cloudAccountId = azureLocation.DisksLocation.CloudAccountId;
            // The account is looked up by the id stored on the location's disks location, so the
            // credentials follow the storage account, not the agent.
            var cloudAccount = _cloudService.GetCloudAccount(cloudAccountId, false);
            return cloudAccount.Credentials;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "attach may throw an exception")]
        private IVirtualMachine GetVirtualMachine(AgentExportConfiguration agentExportConfiguration, CloudCredentials cloudCredentials)
        {
            // Direct cast relies on GetCloudCredentials having already rejected non-Azure
            // locations.
            IWindowsAzureVirtualMachineLocation azureLocation = (IWindowsAzureVirtualMachineLocation)agentExportConfiguration.Location;
            try
            {

                // Metadata lookup is inside the try, so a failure here is reported as "no machine"
                // just like a failed attach.
                ICommonMetadata metadata = GetAgentMetadata(agentExportConfiguration.AgentId, agentExportConfiguration.ExportedVolumeNames);

                // Credentials that are not WindowsAzureCredentials reach Attach as null because of
                // the as-cast.
                return _azureVirtualMachineFactory.Attach(
                    azureLocation, 
                    null, 
                    metadata, 
                    cloudCredentials as WindowsAzureCredentials,  //manual or discovered credentials
                    _servicesContainer.ShutdownCancellationToken);
            }
            catch
            {
                // Any exception becomes null, which callers treat as the export files being
                // absent.
                return null;
            }
        }

        #region Metadata from recovery points

        private ICommonMetadata GetAgentMetadata(Guid agentId, VolumeNameCollection exportedVolumeNames)
        {
            // Volume-specific metadata wins; the agent-wide latest metadata is used only when no
            // recovery point holds any exported volume, including when the volume list is empty.
            return GetMetadataFromVolumes(agentId, exportedVolumeNames)
                ?? GetAgentMetadataFromAgent(agentId);
        }

        private ICommonMetadata GetAgentMetadataFromAgent(Guid agentId)
        {
            return _agentsRecoveryPointsProvider.GetLatestMetadataFromRecoveryPoints(agentId, false);
        }

        /// <summary>
        /// Checks for latest recovery point metadata for each volume name
        /// </summary>
        private ICommonMetadata GetMetadataFromVolumes(Guid agentId, VolumeNameCollection volumeNames)
        {
            // Newest points first; this deferred ordering is re-run on every pass of the inner
            // loop.
            var points = _recoveryPointsProvider.QueryRecoveryPoints(agentId, true, false).Values.OrderByDescending(rp => rp.UtcCreateTimestamp);
            // Volume names are tried in collection order, so the first name with any matching
            // point decides the result even if a later name appears in a newer point.
            foreach (VolumeName volumeName in volumeNames)
            {
                foreach (var point in points)
                {
                    if (point.VolumeImages.Any(volumeImage => VolumeImageContainsVolumeName(volumeImage, volumeName.GuidName)))
                    {
                        // Returns the metadata of the point's first volume image, not of the image
                        // that matched.
                        return point.VolumeImages.First().Metadata;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The requested name is compared against both the image's GUID name and its display name,
        /// ignoring case; for example, requested "C:" matches an image whose display name is "c:".
        /// </summary>
        private static bool VolumeImageContainsVolumeName(IVolumeImage volumeImage, string volumeName)
        {
            bool found = false;
            // Null or empty names on the image are skipped so they never count as a match.
            if (!String.IsNullOrEmpty(volumeImage.VolumeName.GuidName))
            {
                found = volumeImage.VolumeName.GuidName.Equals(volumeName, StringComparison.OrdinalIgnoreCase);
                if (found)
                {
                    return true;
                }
            }

            if (!String.IsNullOrEmpty(volumeImage.VolumeName.DisplayName))
            {
                found = volumeImage.VolumeName.DisplayName.Equals(volumeName, StringComparison.OrdinalIgnoreCase);
            }

            return found;
        }

        #endregion
    }
}
