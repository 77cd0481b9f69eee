using System;
using System.Reflection;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// The job class that serves a request type, and its constructor taking the request.
    /// </summary>
    public class BackgroundJobBuildingInfo
    {
        public Type JobType { get; set; }

        public ConstructorInfo JobConstructor { get; set; }
    }
}
