/*
 * Background job that downloads Exchange DLLs for one agent.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Exchange
{
    public interface IDownloadExchangeDllsJob : IBackgroundJob
    {
    }
}
