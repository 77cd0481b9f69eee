using System;
using System.Net.Sockets;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Common.O3E.Phantom.Implementation
{
    /// <summary>
    /// What the O3E client library tells about itself and about reaching a storage server before
    /// any session is opened.
    /// </summary>
    public static class O3ELibrary
    {
        /// <summary>
        /// The port the storage server answers O3E requests on.
        /// </summary>
        public const int ServerPort = 11000;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        public static O3EPluginVersionInfo LibraryVersionInfo
        {
            get
            {
                return new O3EPluginVersionInfo
                {
                    Label = "O3E client library",
                    Version = typeof(O3ELibrary).Assembly.GetName().Version.ToString()
                };
            }
        }

        /// <summary>
        /// Whether the storage server of the credentials' host accepts a connection on its O3E port.
        /// </summary>
        public static bool CheckIfServerIsAvailable(O3ECredentials credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("credentials");
            }

            if (string.IsNullOrEmpty(credentials.Host))
            {
                return false;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(credentials.Host, ServerPort, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectTimeout))
                    {
                        return false;
                    }

                    client.EndConnect(connect);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
