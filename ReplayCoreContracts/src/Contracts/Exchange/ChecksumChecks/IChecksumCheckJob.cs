/*
 * Checksum check job that is a parent of child background jobs.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    public interface IChecksumCheckJob : IParentBackgroundJob
    {
    }
}
