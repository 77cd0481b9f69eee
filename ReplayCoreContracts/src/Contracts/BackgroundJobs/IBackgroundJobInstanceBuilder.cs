using System;
using System.Collections.Generic;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Creates the job that serves a request, by the request's type.
    /// </summary>
    public interface IBackgroundJobInstanceBuilder
    {
        IEnumerable<Type> IncompatibleJobs { get; }

        /// <summary>
        /// Builds the job of a child request (a job run under a parent job).
        /// </summary>
        IChildBackgroundJob CreateJob(ChildBackgroundJobRequest request);

        IBackgroundJob CreateJob(BackgroundJobRequest request);

        T CreateJob<T>(BackgroundJobRequest request) where T : IBackgroundJob;
    }
}
