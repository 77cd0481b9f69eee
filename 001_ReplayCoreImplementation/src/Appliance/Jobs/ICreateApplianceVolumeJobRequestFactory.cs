using Replay.Common.Contracts.Appliance;
using Replay.Core.Contracts.Appliance.Ftbu;
using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.Appliance.Virtual;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.Appliance.Jobs
{
    /// <summary>
    /// Represents an entity that creates create appliance volume jobs.
    /// </summary>
    public interface ICreateApplianceVolumeJobRequestFactory
    {
        /// <summary>
        /// Gets the create appliance volume job.
        /// </summary>
        /// <param name="parentBackgroundJob">The parent background job.</param>
        /// <param name="virtualDiskCreationParameters">The virtual disk creation parameters.</param>
        /// <param name="diskGroupName">Name of the disk group (used only for extending an existing group)</param>
        /// <returns>A create appliance volume job.</returns>
        CreateApplianceVolumeJobRequest GetCreateApplianceVolumeJobRequest(string diskGroupName, IParentBackgroundJob parentBackgroundJob, VirtualDiskCreationParametersBase virtualDiskCreationParameters,
                                                                           RepositoryCreationOrExtendRequest repositoryRequest = null);
    }
}
