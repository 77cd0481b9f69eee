using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Threading;

namespace ParallelExtensionsExtras.Extensions
{
    /// <summary>
    /// Waiting on several wait handles at once.
    /// </summary>
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Waits until every handle is signaled or the timeout (Timeout.Infinite for none) runs out;
        /// true when all were signaled in time. Unlike WaitHandle.WaitAll it takes any number of
        /// handles and works on any thread.
        /// </summary>
        public static bool WaitAll(this WaitHandle[] waitHandles, int millisecondsTimeout)
        {
            if (waitHandles == null)
            {
                throw new ArgumentNullException("waitHandles");
            }

            var stopwatch = Stopwatch.StartNew();
            foreach (var handle in waitHandles)
            {
                var remaining = millisecondsTimeout == Timeout.Infinite
                    ? Timeout.Infinite
                    : (int)Math.Max(0, millisecondsTimeout - stopwatch.ElapsedMilliseconds);
                if (!handle.WaitOne(remaining))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
