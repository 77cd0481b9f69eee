namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Refuses job requests that the edition of the product does not allow.
    /// </summary>
    public interface ILimitedJobEligibilityValidator
    {
        void ValidateJobEligibility(BackgroundJobRequest backgroundJobRequest);
    }
}
