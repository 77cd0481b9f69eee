/*
 * Empty data contract; it serializes as a logicalVolumeSegment element without content.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Lvm
{
    [DataContract(Name = "logicalVolumeSegment", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogicalVolumeSegment
    {
    }
}
