using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Tapes
{
    public interface ITapeBackupService
    {
    }
}
