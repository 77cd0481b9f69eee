using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Tapes
{
    [DataContract]
    public class TapeRestoreJobRequest
    {
    }
}
