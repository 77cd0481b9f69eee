using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// An exception wrapped for passing over a service boundary: its type name, message and the
    /// text of its stack.
    /// </summary>
    [DataContract(Name = "encapsulatedException", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EncapsulatedException
    {
        public EncapsulatedException()
        {
        }

        public EncapsulatedException(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            Exception = exception;
            TypeName = exception.GetType().FullName;
            Message = exception.Message;
            Details = exception.ToString();
        }

        /// <summary>
        /// The exception itself; after the trip only where its type could be serialized.
        /// </summary>
        [IgnoreDataMember]
        public Exception Exception { get; set; }

        [DataMember(Name = "typeName", Order = 1)]
        public string TypeName { get; set; }

        [DataMember(Name = "message", Order = 2)]
        public string Message { get; set; }

        [DataMember(Name = "details", Order = 3)]
        public string Details { get; set; }
    }
}
