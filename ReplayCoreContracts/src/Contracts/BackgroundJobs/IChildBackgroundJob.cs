/*
 * Declares a job run under a parent job and started with a request.
 */
namespace Replay.Core.Contracts.BackgroundJobs
{
    public interface IChildBackgroundJob : IBackgroundJob
    {
        IParentBackgroundJob ParentJob { get; }

        void StartJob(BackgroundJobRequest request);
    }
}
