/*
 * Event arguments carrying one BackgroundJobInfo, fixed at construction because the setter is
 * private.
 */
using System;

namespace Replay.Core.Contracts.BackgroundJobs
{
    public class BackgroundJobEventArgs : EventArgs
    {
        public BackgroundJobEventArgs(BackgroundJobInfo info)
        {
            Info = info;
        }

        public BackgroundJobInfo Info { get; private set; }
    }
}
