using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Logging
{
    /// <summary>
    /// Trace logging for the loggers whose names match Filter, until EndDate (UTC). Two entries are the
    /// same when their filters are.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/logging")]
    public class EnabledTraceLog : IEquatable<EnabledTraceLog>
    {
        [DataMember]
        public string Filter { get; set; }

        [DataMember]
        public DateTime EndDate { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        public bool Equals(EnabledTraceLog other)
        {
            return other != null && string.Equals(Filter, other.Filter, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EnabledTraceLog);
        }

        public override int GetHashCode()
        {
            return (Filter ?? string.Empty).GetHashCode();
        }
    }
}
