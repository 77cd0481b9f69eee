using System;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    /// <summary>
    /// The system calls through which the disks and volumes of the local failover cluster are read.
    /// </summary>
    public class ClusterDiskHelper
    {
        public ClusterDiskHelper(IWin32 win32)
        {
            if (win32 == null)
            {
                throw new ArgumentNullException(nameof(win32));
            }

            Win32 = win32;
        }

        public IWin32 Win32 { get; private set; }
    }
}
