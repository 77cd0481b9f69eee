namespace Replay.Common.Contracts
{
    using System;

    /// <summary>
    /// Reports progress: the amount done so far out of the total.
    /// </summary>
    public delegate void ProgressCallback(ulong current, ulong total);
}
