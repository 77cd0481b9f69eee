/*
 * Shared sentinels: a DateTime meaning no planned time, and a zero-length step.
 */
using System;

namespace Replay.Core.Implementation.Transfer.Scheduling
{
    public static class Constants
    {
        public static readonly DateTime Never = DateTime.MaxValue;
        public static readonly TimeSpan NullStep = TimeSpan.Zero;
    }
}
