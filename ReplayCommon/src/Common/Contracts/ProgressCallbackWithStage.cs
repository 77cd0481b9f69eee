namespace Replay.Common.Contracts
{
    using System;

    /// <summary>
    /// Reports progress within a stage of a job: the amount done so far out of the total, and the stage.
    /// </summary>
    public delegate void ProgressCallbackWithStage(ulong current, ulong total, int stage);
}
