using System;
using System.Diagnostics;

namespace Replay.Common.Implementation.Diagnostics
{
    /// <summary>
    /// Runs a public static method in a new process, so it can outlive this one (for example to
    /// restart the service this process runs as).
    /// </summary>
    public interface IOutOfProcRunner
    {
        Process CallMethodOutOfProcess(Type type, string methodName, params string[] arguments);
    }
}
