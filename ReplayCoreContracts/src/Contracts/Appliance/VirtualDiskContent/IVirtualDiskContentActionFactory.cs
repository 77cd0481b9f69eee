/*
 * Builds a content action for one disk, identified by number and by name, from content parameters
 * and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Threading;
using Replay.Core.Contracts.Appliance.VirtualDiskContent.ContentParameters;

namespace Replay.Core.Contracts.Appliance.VirtualDiskContent
{
    public interface IVirtualDiskContentActionFactory
    {
        IVirtualDiskContentAction CreateContentAction(uint diskNumber, string diskName, VirtualDiskContentParameters parameters, CancellationToken cancellationToken);
    }
}
