/*
 * Exception for a schedule template that is not found, with the usual constructors; the protected
 * one rebuilds it from SerializationInfo, which the formatter-based serialization enabled by the
 * Serializable attribute needs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer.TransferSchedule.Templates
{
    [Serializable]
    public class ScheduleTemplateNotFoundException : Exception
    {
        public ScheduleTemplateNotFoundException() { }

        public ScheduleTemplateNotFoundException(string message) : base(message) { }

        public ScheduleTemplateNotFoundException(string message, Exception innerException) : base(message, innerException) { }

        protected ScheduleTemplateNotFoundException(System.Runtime.Serialization.SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
