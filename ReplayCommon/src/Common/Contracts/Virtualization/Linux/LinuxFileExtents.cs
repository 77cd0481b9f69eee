using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Linux
{
    [CollectionDataContract(Name = "linuxFileExtents", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LinuxFileExtents : List<LinuxFileExtent>
    {
    }
}
