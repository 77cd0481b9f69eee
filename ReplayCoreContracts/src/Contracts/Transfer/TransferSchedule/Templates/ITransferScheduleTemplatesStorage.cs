/*
 * Store of transfer schedule templates: the whole collection, plus fetch, add, update and delete
 * by a template's Guid id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    public interface ITransferScheduleTemplatesStorage
    {
        TransferScheduleTemplatesCollection Templates { get; }
        TransferScheduleTemplate GetById(Guid id);
        void Add(TransferScheduleTemplate scheduleTemplate);
        void Update(Guid id, TransferScheduleTemplate scheduleTemplate);
        void Delete(Guid id);
    }
}
