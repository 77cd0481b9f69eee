/*
 * Builds a `CreateApplianceVolumeJobRequest` for a disk group named by a short code. The public
 * method switches on that code and hands off to one static builder per group. Each builder copies
 * the parent job and creation parameters unchanged into the request and pairs them with a
 * content-parameters object of the group's own type. The class holds no state, so calls can come
 * in any order. Only the repository group reads the optional repository request, and it requires
 * one.
 */
using System;
using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    /// <summary>
    /// Defines a factory for creating disks creation job requests for different disk groups.
    /// </summary>
    public class CreateApplianceVolumeJobRequestFactory : ICreateApplianceVolumeJobRequestFactory
    {
        public const int MaxPercentOfFreeSpaceAllocatedForVirtualStandby = 30;
        /// <summary>
        /// Works out to 1 × 1024 × 1024 × 1024 = 1,073,741,824 bytes; the `L` suffixes make the
        /// multiplication run in 64-bit arithmetic before the result is stored as a `ulong`.
        /// </summary>
        public const ulong VirtualStandbyVolumeSizeThreshold = 1L * 1024L * 1024L * 1024L; // 1 GB threshold

        /// <summary>
        /// Creates a creation job request for the given disk group.
        /// </summary>
        /// <param name="diskGroupName">Name of the disk group.</param>
        /// <param name="parentBackgroundJob">Parent background job of the disk creation job.</param>
        /// <param name="virtualDiskCreationParameters">Virtual disk creation parameters.</param>
        /// <param name="repositoryRequest">Repository creation or expand request.</param>
        /// <returns>The created creation job request.</returns>
        public CreateApplianceVolumeJobRequest GetCreateApplianceVolumeJobRequest(string diskGroupName, IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters, RepositoryCreationOrExtendRequest repositoryRequest = null)
        {
            // Matching is exact and case-sensitive, so "repo" or "Vm" fall to the default branch.
            // A null name also reaches the default branch, because a string switch does not match
            // null against any constant case.
            switch (diskGroupName)
            {
                case "WINBCK":
                    return GetCreateWindowsBackupApplianceVolumeJobRequest(parentBackgroundJob, virtualDiskCreationParameters); 
                case "BMR":
                    return GetCreateRasrApplianceVolumeJobRequest(parentBackgroundJob, virtualDiskCreationParameters);
                case "REPO":
                    // This is the only branch that passes `repositoryRequest` on; the other three
                    // groups ignore it even when the caller supplies one.
                    return GetCreateRepositoryApplianceVolumeJobRequest(parentBackgroundJob, virtualDiskCreationParameters, repositoryRequest);
                case "VM":
                    return GetCreateVirtualStandbyVolumeJobRequest(parentBackgroundJob, virtualDiskCreationParameters);
                default:
                    // The message is formatted with the rejected group name so the log shows which
                    // value failed; no request is built for an unknown group.
                    throw new InvalidOperationException(
                        SafeFormatter.Format(ApplianceLocalization.Culture, ApplianceLocalization.WrongDiskGroupName, new object[] { diskGroupName }));
            }
        }

        private static CreateApplianceVolumeJobRequest GetCreateWindowsBackupApplianceVolumeJobRequest(IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters)
        {
            // The Windows backup group carries a default `BackupContentParameters` with no
            // properties set here.
            var jobRequest
                 = new CreateApplianceVolumeJobRequest
                 {
                     ParentBackgroundJob = parentBackgroundJob,
                     CreationParameters = virtualDiskCreationParameters,
                     ContentParameters = new BackupContentParameters()
                 };

            return jobRequest;
        }

        private static CreateApplianceVolumeJobRequest GetCreateRasrApplianceVolumeJobRequest(IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters)
        {
            // The BMR volume is set up so that it is not made bootable, the loader is not added to
            // system configuration, no partition is created, and it is not treated as a USB key;
            // only the provisioning configuration update is enabled.
            var contentParameters
                = new RasrContentParameters
                {
                    MakeBootable = false,
                    IncludeLoaderInSystemConfiguration = false,
                    UpdateProvisioningConfiguration = true,
                    CreatePartition = false,
                    IsRasrUsbKey = false
                };

            var jobRequest
                = new CreateApplianceVolumeJobRequest
                {
                    ParentBackgroundJob = parentBackgroundJob,
                    CreationParameters = virtualDiskCreationParameters,
                    ContentParameters = contentParameters
                };

            return jobRequest;
        }

        private static CreateApplianceVolumeJobRequest GetCreateRepositoryApplianceVolumeJobRequest(IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters, RepositoryCreationOrExtendRequest repositoryRequest)
        {
            // The parameter defaults to null, so a "REPO" call that omits it fails here rather
            // than producing a request with no repository identity.
            if (repositoryRequest == null)
            {
                throw new ArgumentNullException(nameof(repositoryRequest));
            }

            // `RepositoryContentAction` treats a null or empty `RepositoryId` as a request to
            // create a new repository, and any other value as the id of one to expand.
            // Replication-only is always false for repositories built through this factory.
            var contentParameters
                = new RepositoryContentParameters
                      {
                          RepositoryId = repositoryRequest.Id,
                          RepositoryName = repositoryRequest.Name,
                          IsReplicationOnly = false
                      };

            var jobRequest
                = new CreateApplianceVolumeJobRequest
                      {
                          ParentBackgroundJob = parentBackgroundJob,
                          CreationParameters = virtualDiskCreationParameters,
                          ContentParameters = contentParameters
                      };

            return jobRequest;
        }

        private static CreateApplianceVolumeJobRequest GetCreateVirtualStandbyVolumeJobRequest(IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters)
        {
            // The VM group receives a default `VirtualStandbyContentParameters`; no sizing is set
            // here.
            var jobRequest
                = new CreateApplianceVolumeJobRequest
                      {
                          ParentBackgroundJob = parentBackgroundJob,
                          CreationParameters = virtualDiskCreationParameters,
                          ContentParameters = new VirtualStandbyContentParameters()
                      };

            return jobRequest;
        }
    }
}
