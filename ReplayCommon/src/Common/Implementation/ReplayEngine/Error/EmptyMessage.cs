using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Error
{
    /// <summary>
    /// A message without content: sent after an error response, and read as the body of a dismount
    /// request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EmptyMessage
    {
        public byte Reserved;
    }
}
