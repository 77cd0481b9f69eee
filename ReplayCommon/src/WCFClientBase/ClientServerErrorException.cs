/*
 * Builds the exception a client throws when the server answered a call with an error. The message
 * joins the method, the URI and the server's message. The server's wrapped exception, where one
 * arrived, becomes the inner exception. The URI, method and server error stay available as
 * properties.
 */
using System;
using System.Runtime.Serialization;

namespace WCFClientBase
{
    /// <summary>
    /// A service call that the server answered with an error: carries the server's error, and the
    /// server's exception as inner exception when it came along.
    /// </summary>
    [Serializable]
    public class ClientServerErrorException : Exception
    {
        public ClientServerErrorException()
        {
        }

        public ClientServerErrorException(string message)
            : base(message)
        {
        }

        public ClientServerErrorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public ClientServerErrorException(Uri uri, string method, ServerError serverError)
            : base(FormatMessage(uri, method, serverError), GetServerException(serverError))
        {
            Uri = uri;
            Method = method;
            ServerError = serverError;
        }

        protected ClientServerErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Uri Uri { get; private set; }

        public string Method { get; private set; }

        public ServerError ServerError { get; private set; }

        private static string FormatMessage(Uri uri, string method, ServerError serverError)
        {
            // A null error or an empty message falls back to the fixed text, so a GET with no
            // server message reads "GET <uri>: The server returned an error".
            var message = serverError != null && !string.IsNullOrEmpty(serverError.Message)
                ? serverError.Message
                : "The server returned an error";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}: {2}", method, uri, message);
        }

        private static Exception GetServerException(ServerError serverError)
        {
            // Null when the error is null, when it carries no wrapper, or when the wrapper's
            // Exception was never set; in each of these cases there is no inner exception.
            return serverError != null && serverError.ServerException != null ? serverError.ServerException.Exception : null;
        }
    }
}
