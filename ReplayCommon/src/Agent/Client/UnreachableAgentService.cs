// Stand-in for the agent software's generated REST client library: one management service of an agent. No agent
// software can be reached here, so each call fails with the error of a call whose connection was refused.
using System;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using WCFClientBase;

namespace Replay.Agent.Client
{
    internal sealed class UnreachableAgentService : RealProxy
    {
        private readonly Uri _uri;

        public UnreachableAgentService(Type serviceType, Uri uri)
            : base(serviceType)
        {
            _uri = uri;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var refused = new WebException("No agent software can be reached at " + _uri + ".", WebExceptionStatus.ConnectFailure);
            return new ReturnMessage(new ServiceMethodCallFailedException(new Uri(_uri, method.Name), method.Name, refused), call);
        }
    }
}
