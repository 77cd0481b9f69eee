// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
using System;
using System.IO;

namespace Microsoft.Http
{
    /// <summary>
    /// The body of a request (written by a callback when it is sent) or of a response (read in full).
    /// </summary>
    public class HttpContent : IDisposable
    {
        private readonly Action<Stream> _writer;
        private readonly byte[] _data;

        private HttpContent(Action<Stream> writer, byte[] data, string contentType)
        {
            _writer = writer;
            _data = data;
            ContentType = contentType;
        }

        public string ContentType { get; private set; }

        /// <summary>
        /// A request body that <paramref name="writer"/> writes into the request stream when the request is sent.
        /// </summary>
        public static HttpContent Create(Action<Stream> writer, string contentType)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            return new HttpContent(writer, null, contentType);
        }

        internal static HttpContent FromResponse(Stream stream, string contentType)
        {
            using (var memory = new MemoryStream())
            {
                if (stream != null)
                {
                    stream.CopyTo(memory);
                }

                return new HttpContent(null, memory.ToArray(), contentType);
            }
        }

        internal void WriteTo(Stream stream)
        {
            if (_writer != null)
            {
                _writer(stream);
            }
            else
            {
                stream.Write(_data, 0, _data.Length);
            }
        }

        public byte[] ReadAsByteArray()
        {
            if (_data == null)
            {
                using (var memory = new MemoryStream())
                {
                    _writer(memory);
                    return memory.ToArray();
                }
            }

            return (byte[])_data.Clone();
        }

        public void Dispose()
        {
        }
    }
}
