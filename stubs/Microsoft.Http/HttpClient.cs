// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;
using System.Net;

namespace Microsoft.Http
{
    /// <summary>
    /// Sends requests through <see cref="HttpWebRequest"/> with its <see cref="TransportSettings"/>. A failure of the
    /// transport, and an error status of the server, come out as <see cref="HttpStageProcessingException"/> around
    /// the <see cref="WebException"/>; any other response is returned with its whole body.
    /// </summary>
    public class HttpClient : IDisposable
    {
        public HttpClient()
        {
            TransportSettings = new HttpTransportSettings();
        }

        public HttpTransportSettings TransportSettings { get; private set; }

        public HttpResponseMessage Send(HttpMethod method, Uri uri)
        {
            return Send(method, uri, null);
        }

        public HttpResponseMessage Send(HttpMethod method, Uri uri, HttpContent content)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method.ToString();
            request.PreAuthenticate = TransportSettings.PreAuthenticate;
            request.AllowWriteStreamBuffering = TransportSettings.AllowWriteStreamBuffering;
            request.ClientCertificates.AddRange(TransportSettings.ClientCertificates);
            if (TransportSettings.ConnectionTimeout.HasValue)
            {
                request.Timeout = ToMilliseconds(TransportSettings.ConnectionTimeout.Value);
            }

            if (TransportSettings.ReadWriteTimeout.HasValue)
            {
                request.ReadWriteTimeout = ToMilliseconds(TransportSettings.ReadWriteTimeout.Value);
            }

            try
            {
                if (content != null)
                {
                    request.SendChunked = TransportSettings.SendChunked;
                    request.ContentType = content.ContentType;
                    using (var stream = request.GetRequestStream())
                    {
                        content.WriteTo(stream);
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    return new HttpResponseMessage(response.StatusCode, HttpContent.FromResponse(stream, response.ContentType));
                }
            }
            catch (WebException exception)
            {
                throw new HttpStageProcessingException(string.Format("{0} {1} failed: {2}", method, uri, exception.Message), exception);
            }
        }

        private static int ToMilliseconds(TimeSpan timeout)
        {
            return timeout < TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue ? System.Threading.Timeout.Infinite : (int)timeout.TotalMilliseconds;
        }

        public void Dispose()
        {
        }
    }
}
