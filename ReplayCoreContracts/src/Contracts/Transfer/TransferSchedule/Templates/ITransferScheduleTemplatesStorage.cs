using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    public interface ITransferScheduleTemplatesStorage
    {
    }
}
