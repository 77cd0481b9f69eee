using System;
using System.Net;
using Microsoft.Http;
using Replay.Logging;

namespace WCFClientBase
{
    /// <summary>
    /// Checks the responses of the streaming calls that go around the generated clients.
    /// </summary>
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Returns when the response is a success (2xx); refused credentials throw <see cref="HttpUnauthorizedRequestException"/>,
        /// any other status <see cref="ServiceMethodCallFailedException"/>.
        /// </summary>
        public static void Check(this HttpResponseMessage response, Uri uri, string method, ILogger logger)
        {
            var status = (int)response.StatusCode;
            if (status >= 200 && status < 300)
            {
                return;
            }

            logger.Debug("Call {0} {1} answered with status {2}.", method, uri, response.StatusCode);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new HttpUnauthorizedRequestException(uri, method);
            }

            throw new ServiceMethodCallFailedException(uri, method,
                new HttpProcessingException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected status {0} ({1}).", status, response.StatusCode), null));
        }
    }
}
