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

        IBackgroundJob CreateJob(BackgroundJobRequest request);

        T CreateJob<T>(BackgroundJobRequest request) where T : IBackgroundJob;
    }
}
