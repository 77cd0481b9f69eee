using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Containers.Implementation.Utilities
{
    public class StructMarshaler<T> where T : struct
    {
    }
}
