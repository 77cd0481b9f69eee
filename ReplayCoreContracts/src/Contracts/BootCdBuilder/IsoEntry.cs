using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.BootCdBuilder
{
    /// <summary>
    /// One boot CD built by this Core: its ISO image, its build log and its Windows PE type.
    /// </summary>
    [DataContract(Name = "isoEntry", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class IsoEntry
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "isoFile")]
        public string IsoFile { get; set; }

        [DataMember(Name = "logFile")]
        public string LogFile { get; set; }

        [DataMember(Name = "windowsPeType")]
        public WindowsPeType WindowsPeType { get; set; }
    }
}
