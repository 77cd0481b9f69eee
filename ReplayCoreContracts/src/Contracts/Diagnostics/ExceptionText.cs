using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Diagnostics
{
    /// <summary>
    /// A readable text of an exception: a short message and its detail.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/diagnostics")]
    public class ExceptionText
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Detail { get; set; }
    }
}
