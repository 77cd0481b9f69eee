using System;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// A running job whose blocking of other work can end before the job itself does; it says so
    /// through <see cref="ConditionChanged"/>, and the work it held back is tried again.
    /// </summary>
    public interface IDynamicBlocker
    {
        event EventHandler ConditionChanged;
    }
}
