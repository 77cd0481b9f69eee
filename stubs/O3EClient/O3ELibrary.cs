// Stand-in for the O3E storage server client library's entry point: no storage server protocol can be spoken
// here, so a server counts as operational when its host accepts a connection on the O3E port, and it reports no
// version (the query fails as the library's does for a server it can't reach).
using System;
using System.Net.Sockets;
using Replay.Common.O3E.Contracts;

namespace Replay.Common.O3E.Implementation
{
    public sealed class O3ELibrary
    {
        public const int ServerPort = 11000;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
        private static readonly O3ELibrary _instance = new O3ELibrary();

        private O3ELibrary()
        {
        }

        public static O3ELibrary GetInstance()
        {
            return _instance;
        }

        public O3EPluginVersionInfo LibraryVersionInfo
        {
            get
            {
                return new O3EPluginVersionInfo
                {
                    Label = "O3E client library (stand-in)",
                    Version = typeof(O3ELibrary).Assembly.GetName().Version.ToString()
                };
            }
        }

        public O3EServerStatus GetServerStatus(O3ECredentials credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }
            return new O3EServerStatus { ServerState = IsReachable(credentials.Host) ? ServerState.Operational : ServerState.Unreachable };
        }

        public O3EServerVersionInfo GetServerVersionInfo(O3ECredentials credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }
            throw new O3EException(string.Format("The storage server '{0}' does not answer version queries.", credentials.Host));
        }

        private static bool IsReachable(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(host, ServerPort, null, null);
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
