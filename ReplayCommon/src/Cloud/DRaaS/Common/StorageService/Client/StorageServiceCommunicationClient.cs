// Stand-in for the connection to the vendor's cloud storage service (part of the vendor's DRaaS cloud), which can't be
// had here. It speaks a plain request/response form of the service's operations over HTTP: each operation is a POST
// of the composed request to <service address>/storage/<operation>, naming the client in a header, and the body of
// the answer is the composed response. No such service answers here, so IsConnectionAlive is false and the clients
// that need it are refused ("Failed to open connection to storage service").
using System;
using System.Globalization;
using System.IO;
using System.Net;
using Cloud.DRaaS.Common.Contracts.ClientIdentification;

namespace Cloud.DRaaS.Common.StorageService.Client
{
    public class StorageServiceCommunicationClient : IStorageServiceCommunicationClient
    {
        private const string ClientIdHeader = "X-Storage-Client-Id";
        private static readonly TimeSpan AliveCheckTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(10);

        private readonly ClientId _clientId;

        public StorageServiceCommunicationClient(string serviceAddress, ClientId clientId)
        {
            if (string.IsNullOrEmpty(serviceAddress))
                throw new ArgumentNullException("serviceAddress");

            ServiceAddress = serviceAddress;
            _clientId = clientId;
        }

        public string ServiceAddress { get; private set; }

        public bool IsConnectionAlive()
        {
            try
            {
                Send("Ping", new byte[0], AliveCheckTimeout);
                return true;
            }
            catch (WebException)
            {
                return false;
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        public byte[] Send(string operation, byte[] request)
        {
            return Send(operation, request, RequestTimeout);
        }

        private byte[] Send(string operation, byte[] request, TimeSpan timeout)
        {
            var uri = new Uri(string.Format(CultureInfo.InvariantCulture, "{0}/storage/{1}", ServiceAddress.TrimEnd('/'), operation));
            var webRequest = (HttpWebRequest)WebRequest.Create(uri);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/octet-stream";
            webRequest.Timeout = (int)timeout.TotalMilliseconds;
            if (_clientId != null)
                webRequest.Headers[ClientIdHeader] = _clientId.Id;
            webRequest.ContentLength = request.Length;
            using (var requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(request, 0, request.Length);
            }

            using (var response = (HttpWebResponse)webRequest.GetResponse())
            using (var responseStream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                responseStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
