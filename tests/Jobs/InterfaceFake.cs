/*
 * Builds a test fake for interface T on a remoting RealProxy. Callers use the transparent proxy
 * from Object, and every member call on it arrives in Invoke as a message. Invoke first logs the
 * method name and arguments into Calls. It then answers from the handler registered with On under
 * that exact method name, or else from the default of the declared return type. On may be called
 * at any time, but calls made before a handler is registered get the default.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// Test double of an interface: members answer from the given handlers (by method name, e.g. "get_Id"),
    /// others return their type's default; every call is recorded.
    /// </summary>
    public class InterfaceFake<T> : RealProxy where T : class
    {
        /// <summary>
        /// Keyed by the runtime method name, so a property getter is keyed as "get_Id", and
        /// overloads of one method share a single key.
        /// </summary>
        private readonly Dictionary<string, Func<object[], object>> _handlers = new Dictionary<string, Func<object[], object>>();

        public InterfaceFake()
            : base(typeof(T))
        {
            Calls = new List<KeyValuePair<string, object[]>>();
        }

        public List<KeyValuePair<string, object[]>> Calls { get; private set; }

        public T Object
        {
            // The cast holds because the proxy was created for typeof(T) in the constructor.
            get { return (T)GetTransparentProxy(); }
        }

        public InterfaceFake<T> On(string methodName, Func<object[], object> handler)
        {
            // Indexer assignment, so registering a name again replaces the earlier handler instead
            // of throwing.
            _handlers[methodName] = handler;
            // Returning this lets a fake be registered and used in one expression, as in
            // .On(...).Object in NightlyJobsServiceTests.
            return this;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            var arguments = call.Args;
            // The call is recorded before its handler runs, so a call whose handler throws still
            // shows up in Calls.
            Calls.Add(new KeyValuePair<string, object[]>(call.MethodName, arguments));
            Func<object[], object> handler;
            object result;
            if (_handlers.TryGetValue(call.MethodName, out handler))
            {
                result = handler(arguments);
            }
            else
            {
                var returnType = ((MethodInfo)call.MethodBase).ReturnType;
                // Value types get a zero-filled instance and everything else gets null; for
                // example, an unhandled int method returns 0 and a string method returns null.
                // Void is excluded because Activator cannot create it.
                result = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
            }
            // The reply carries only the return value, with no out-argument array and a count of
            // 0, so ref and out parameters are not written back.
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
