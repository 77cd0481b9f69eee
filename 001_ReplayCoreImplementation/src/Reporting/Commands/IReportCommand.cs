/*
 * Declares a report command identified by a Guid, whose Execute returns a ReportDocument.
 */
using System;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Reporting.Commands
{
    public interface IReportCommand
    {
        Guid Id { get; }
        ReportDocument Execute();
    }
}
