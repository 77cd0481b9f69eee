/*
 * Declares a job that owns child jobs and exposes them for enumeration.
 */
using System.Collections.Generic;

namespace Replay.Core.Contracts.BackgroundJobs
{
    public interface IParentBackgroundJob : IBackgroundJob
    {
        IEnumerable<IChildBackgroundJob> ChildJobs { get; }
    }
}
