using System.Collections.Generic;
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

        private List<ExceptionText> _innerExceptions;

        /// <summary>
        /// Texts of nested exceptions shown beneath this one (for example each failed mail recipient).
        /// </summary>
        [DataMember]
        public List<ExceptionText> InnerExceptions
        {
            get { return _innerExceptions ?? (_innerExceptions = new List<ExceptionText>()); }
            set { _innerExceptions = value; }
        }
    }
}
