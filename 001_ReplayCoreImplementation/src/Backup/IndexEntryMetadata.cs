using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Backup
{
    public class IndexEntryMetadata
    {
    }
}
