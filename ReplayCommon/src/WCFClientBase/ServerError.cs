using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// An error of the server as sent to a client: the message and details shown to a person, the
    /// exception's type and stack, and the exception itself wrapped for the trip.
    /// </summary>
    [DataContract(Name = "serverError", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ServerError
    {
        public ServerError()
        {
        }

        public ServerError(Exception exception)
        {
            if (exception == null)
            {
                return;
            }

            Message = exception.Message;
            Detail = exception.InnerException != null ? exception.InnerException.Message : null;
            Type = exception.GetType().FullName;
            StackTrace = exception.StackTrace;
            ServerException = new EncapsulatedException(exception);
        }

        [DataMember(Name = "message", Order = 1)]
        public string Message { get; set; }

        [DataMember(Name = "detail", Order = 2)]
        public string Detail { get; set; }

        [DataMember(Name = "type", Order = 3)]
        public string Type { get; set; }

        [DataMember(Name = "stackTrace", Order = 4)]
        public string StackTrace { get; set; }

        [DataMember(Name = "serverException", Order = 5)]
        public EncapsulatedException ServerException { get; set; }
    }
}
