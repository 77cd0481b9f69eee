// Stand-in for the generated REST client library of the Core's API: the client of another Core. Its settings are
// kept; every call of the other Core's replication services fails as a call to an unreachable Core does.
using System;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography.X509Certificates;
using Replay.Core.Contracts.Replication;
using WCFClientBase;

namespace Replay.Core.Client
{
    /// <summary>
    /// Its settings can be read and changed. Both service properties hand out proxies, and every
    /// method on them returns a failure without calling out.
    /// </summary>
    public class UnreachableCoreClient : ICoreClient
    {
        public UnreachableCoreClient(Uri uri)
        {
            Uri = uri;
            // Starts with the defaults: 2 minutes to connect and 10 minutes for each read or
            // write.
            TimeoutSettings = new ClientTimeoutSettings();
            ClientCertificates = new X509CertificateCollection();
        }

        public Uri Uri { get; private set; }

        public ClientTimeoutSettings TimeoutSettings { get; set; }

        public X509CertificateCollection ClientCertificates { get; private set; }

        /// <summary>
        /// Null until UseSpecificCredentials is called, and null again after UseDefaultCredentials.
        /// </summary>
        public NetworkCredential Credentials { get; private set; }

        /// <summary>
        /// Each get builds a new proxy; nothing is cached.
        /// </summary>
        public IReplicationCommunication ReplicationCommunication { get { return Service<IReplicationCommunication>(); } }

        public IReplicationManagement ReplicationManagement { get { return Service<IReplicationManagement>(); } }

        public void UseDefaultCredentials()
        {
            Credentials = null;
        }

        public void UseSpecificCredentials(NetworkCredential credentials)
        {
            Credentials = credentials;
        }

        private T Service<T>()
            where T : class
        {
            // RealProxy accepts only an interface or a MarshalByRefObject type for T. The
            // transparent proxy then implements T.
            return (T)new UnreachableService(typeof(T), Uri).GetTransparentProxy();
        }

        private sealed class UnreachableService : RealProxy
        {
            private readonly Uri _uri;

            public UnreachableService(Type serviceType, Uri uri)
                : base(serviceType)
            {
                _uri = uri;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                // The ConnectFailure status gives the inner exception the form of a refused
                // connection, as a host that cannot be reached would.
                var refused = new WebException("No Core can be reached at " + _uri + ".", WebExceptionStatus.ConnectFailure);
                // A ReturnMessage that carries an exception makes the proxied call throw it. The
                // URI is the method name resolved against _uri. For a base ending in /api/ and
                // method Start, it ends in /api/Start. A base without a trailing slash has its
                // last segment replaced.
                return new ReturnMessage(new ServiceMethodCallFailedException(new Uri(_uri, call.MethodName), call.MethodName, refused), call);
            }
        }
    }
}
