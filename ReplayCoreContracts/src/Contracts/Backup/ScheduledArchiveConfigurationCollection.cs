/*
 * A list of scheduled archive jobs that can be serialized. Its elements are the abstract
 * ScheduledArchiveConfiguration, whose KnownType attributes let backup and restore schedules both
 * serialize within it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Scheduling;

namespace Replay.Core.Contracts.Backup
{
    [CollectionDataContract(Name = "scheduledArchiveConfigurationCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ScheduledArchiveConfigurationCollection : List<ScheduledArchiveConfiguration>
    {
        public ScheduledArchiveConfigurationCollection() { }

        public ScheduledArchiveConfigurationCollection(IEnumerable<ScheduledArchiveConfiguration> collection) : base(collection) { }
    }
}
