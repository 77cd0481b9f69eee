using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.DriverChangeLogs
{
    /// <summary>
    /// A change log file that the agent driver keeps for a volume.
    /// </summary>
    [DataContract(Name = "driverChangeLogFile", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DriverChangeLogFile
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
