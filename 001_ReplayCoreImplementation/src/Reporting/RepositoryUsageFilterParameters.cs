namespace Replay.Core.Implementation.Reporting
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Selects saved repository usage: of the given Cores (all Cores when none are given) and
    /// saved within the given period (open at a side whose bound is null).
    /// </summary>
    public class RepositoryUsageFilterParameters
    {
        public IEnumerable<Guid> CoreIds { get; set; }

        public DateTime? ChangeStartTime { get; set; }

        public DateTime? ChangeEndTime { get; set; }
    }
}
