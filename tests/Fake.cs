using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Replay.Core.Tests
{
    /// <summary>
    /// A stand-in for an interface in tests: members answer from the handlers given by name (a property getter is
    /// "get_Name"), any other member returns the default of its type; a handler sets an out argument in its array.
    /// The calls made are kept in order.
    /// </summary>
    internal sealed class Fake<T> : RealProxy
        where T : class
    {
        private readonly Dictionary<string, Func<object[], object>> _handlers = new Dictionary<string, Func<object[], object>>();

        public Fake()
            : base(typeof(T))
        {
        }

        public List<string> Calls { get; } = new List<string>();

        /// <summary>
        /// The methods called, in order, with the type arguments of generic ones (an event generator's event type).
        /// </summary>
        public List<MethodInfo> Methods { get; } = new List<MethodInfo>();

        public T Object
        {
            get { return (T)GetTransparentProxy(); }
        }

        public Fake<T> On(string member, Func<object[], object> handler)
        {
            _handlers[member] = handler;
            return this;
        }

        public Fake<T> Returns(string member, object value)
        {
            return On(member, _ => value);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            Calls.Add(method.Name);
            Methods.Add(method);

            Func<object[], object> handler;
            object result = null;
            if (_handlers.TryGetValue(method.Name, out handler))
            {
                result = handler(call.Args);
            }
            else if (method.ReturnType != typeof(void) && method.ReturnType.IsValueType)
            {
                result = Activator.CreateInstance(method.ReturnType);
            }

            return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
        }
    }
}
