using System;

namespace Replay.Logging
{
    /// <summary>
    /// A named group of performance counters; their figures are logged when it is disposed.
    /// </summary>
    public interface IPerformanceLogger : IDisposable
    {
        IPerformanceCounter CreateCounter(string name, string unit = "", CounterFlags flags = CounterFlags.ALL);
    }
}
