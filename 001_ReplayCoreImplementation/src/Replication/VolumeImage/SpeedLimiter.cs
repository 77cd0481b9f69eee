using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// SpeedLimiter provides means to send data at certain speed
    /// </summary>
    public class SpeedLimiter : ISpeedLimiter
    {
        /// <summary>
        /// Each chunk is one fifth of the per-second budget, so the pacing is adjusted about five
        /// times a second.
        /// </summary>
        const double Frequency = 5.0; // 5 times per second, so will calculate data sizes for Speed / Frequency bytes
        const double NetworkOverheadFactor = 0.95;

        private readonly ulong _bytesPerSecondLimit;
        private readonly ulong _blockSize;
        private readonly LinkedList<ManualResetEvent> _tasksQueue = new LinkedList<ManualResetEvent>();
        private readonly object _tasksQueueLock = new object();

        /// <summary>
        /// Create the new SpeedLimiter that will SpeedLimit data bytes per second
        /// </summary>
        /// <param name="bytesPerSecondLimit">Bytes per second to SpeedLimit to, if 0 no SpeedLimit will be applied</param>
        public SpeedLimiter(ulong bytesPerSecondLimit)
        {
            if (bytesPerSecondLimit > 0)
            {
                // Example: 10,000,000 B/s gives a budget of 9,500,000. Divided by 5, that is
                // 1,900,000, which rounds down to a multiple of 1024: 1,899,520. A full chunk then
                // takes at least 199 ms.
                _bytesPerSecondLimit = (ulong)(bytesPerSecondLimit * NetworkOverheadFactor);
                _blockSize = (ulong)(_bytesPerSecondLimit / Frequency) / 1024 * 1024;

                // Small limits still write in 1024-byte chunks. Example: a limit of 1000 gives 950
                // B/s, so each chunk takes at least 1077 ms.
                if (_blockSize < 1024)
                {
                    _blockSize = 1024; // Set to minimum block size
                }
            }
        }

        /// <summary>
        /// Writes some data to stream at certain speed, if created without speed limit the write happens immediately
        /// </summary>
        /// <param name="stream">Stream to write data into</param>
        /// <param name="buffer">Buffer that holds the data</param>
        /// <param name="offset">Offset in the buffer</param>
        /// <param name="count">Bytes to write</param>
        public void Write(Stream stream, byte[] buffer, int offset, int count)
        {
            // A limit of 0 leaves both fields at 0, and the write passes through unchanged.
            if (_bytesPerSecondLimit == 0)
            { 
                stream.Write(buffer, offset, count);
                return;
            }

            while (count > 0)
            {
                // Preserve thread order, need because there is a need to write in more that one step
                var currentTask = WaitTurn();
                try
                {
                    WriteBlock(stream, buffer, ref offset, ref count);
                }
                finally
                {
                    // Needs to be called here, because it does not matter if there was exception or not, next turn needs to happen
                    currentTask.Set();
                }
            }
        }

        private ManualResetEvent WaitTurn()
        {
            LinkedListNode<ManualResetEvent> currentTask;
            lock (_tasksQueueLock)
            {
                currentTask = _tasksQueue.AddLast(new ManualResetEvent(false));
            }

            // Each turn waits only for the event queued just before it, then disposes that event
            // and removes it. The newest event stays queued until the next caller arrives.
            var previousTask = currentTask.Previous;

            if (previousTask != null) // May or may not wait for previous task
            {
                // Wait until prevous task is complete
                previousTask.Value.WaitOne();
                previousTask.Value.Dispose();

                lock (_tasksQueueLock)
                {
                    _tasksQueue.Remove(previousTask);
                }
            }
            return currentTask.Value;
        }

        private void WriteBlock(Stream stream, byte[] buffer, ref int offset, ref int count)
        {
            int blocksToWrite = Math.Min((int) _blockSize, count);

            // Calc expected copy time
            long timeToWriteBlock = (long)((blocksToWrite * 1.0  / _bytesPerSecondLimit)*1000);

            // Do data write
            var timer = new Stopwatch();
            timer.Start();
            stream.Write(buffer, offset, blocksToWrite);
            // Flushing makes the measured time include the write reaching the underlying stream.
            stream.Flush();
            timer.Stop();

            // If write was too fast, sleep more to match the required bytes / sec speed
            if (timer.ElapsedMilliseconds < timeToWriteBlock)
            {
                // The sleep tops up the measured time, so each chunk takes at least its share of
                // the per-second budget.
                Thread.Sleep((int)(timeToWriteBlock - timer.ElapsedMilliseconds));
            }

            count -= blocksToWrite;
            offset += blocksToWrite;
        }
    }
}
