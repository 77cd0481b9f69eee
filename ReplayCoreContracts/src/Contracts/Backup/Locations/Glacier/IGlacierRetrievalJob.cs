/*
 * Marks Glacier retrieval jobs; it adds nothing to IChildBackgroundJob.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Contracts.Backup.Locations.Glacier
{
    public interface IGlacierRetrievalJob : IChildBackgroundJob
    {
    }
}
