using Replay.Core.Contracts.Appliance.Jobs;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Appliance.Bmr
{
    /// <summary>
    /// The recovery (BMR/RASR) USB key of an appliance: its prerequisites, the job that writes it,
    /// and the state of that job.
    /// </summary>
    public interface IBmrUsbKeyService
    {
        IBackgroundJob StartCreateUsbKeyJob(CreateBmrUsbKeyJobRequest request);

        BmrUsbKeyPrerequisitesCheckResult CheckPrerequisites();

        CreateBmrUsbKeyDetails ObtainBmrUsbKeyDetails();

        void UpdateBmrUsbKeyDetails(CreateBmrUsbKeyDetails details);
    }
}
