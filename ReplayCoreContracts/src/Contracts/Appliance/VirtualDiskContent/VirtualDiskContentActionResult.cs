/*
 * The in-process outcome of a content action: a result type, plus the exception behind it where
 * there is one; the class carries no data-contract attributes.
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
    public class VirtualDiskContentActionResult
    {
        public VirtualDiskContentActionResultType ResultType { get; set; }

        public Exception ErrorException { get; set; }
    }
}
