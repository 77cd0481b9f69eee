/*
 * A list of driver change log files serialized as a named collection contract; it can start empty
 * or be filled from any sequence of files.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.DriverChangeLogs
{
    [CollectionDataContract(Name = "changeLogsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ChangeLogsCollection : List<DriverChangeLogFile>
    {
        public ChangeLogsCollection()
        {
        }

        public ChangeLogsCollection(IEnumerable<DriverChangeLogFile> items)
            : base(items)
        {
        }
    }
}
