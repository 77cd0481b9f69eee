using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Backup
{
    public interface IDiskLayoutHelperFactory
    {
    }
}
