/*
 * Progress data for ContentProgressChanged: unsigned current and total counts and a phase name; 25
 * of 100 means a quarter done, and a total of zero needs a guard before dividing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent
{
    public class VirtualDiskContentEventArgs : EventArgs
    {
        public ulong CurrentProgress { get; set; }

        public ulong TotalProgress { get; set; }

        public string Phase { get; set; }
    }
}
