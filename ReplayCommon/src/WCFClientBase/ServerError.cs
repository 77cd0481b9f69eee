using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// An error of the server as sent to a client: the message, the exception's type and its details.
    /// </summary>
    [DataContract]
    public class ServerError
    {
        public ServerError()
        {
        }

        public ServerError(Exception exception)
        {
            if (exception != null)
            {
                Message = exception.Message;
                ExceptionType = exception.GetType().FullName;
                Details = exception.ToString();
            }
        }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Detail { get; set; }

        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Details { get; set; }
    }
}
