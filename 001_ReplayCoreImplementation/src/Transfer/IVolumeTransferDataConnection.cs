using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Transfer
{
    public interface IVolumeTransferDataConnection
    {
    }
}
