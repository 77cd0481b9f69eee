/*
 * Checks the Foglight console link built for a protected machine, and holds the interface fake
 * that the other tests here use. FoglightService keeps its configuration in a temporary folder and
 * looks machines up in a real AgentsStorage. The tests add fake machines to that storage, write a
 * configuration, then ask for the link by machine id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Foglight;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Foglight;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class FoglightServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "foglight-test-" + Guid.NewGuid().ToString("N"));
        private readonly AgentsStorage _agents = new AgentsStorage();
        private readonly FoglightService _service;

        public FoglightServiceTests()
        {
            _service = new FoglightService(new ConfigurationService(_folder), _agents);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void LinkOfHyperVVirtualMachineCarriesTypeAndUuid()
        {
            var vmId = Guid.NewGuid();
            // Id is answered from this table, so the Guid made here is the same every time the
            // fake is asked.
            var agent = InterfaceFake.Create<IHyperVVirtualMachineAgent>(new Dictionary<string, object>
            {
                { "get_Id", Guid.NewGuid() },
                { "get_VirtualMachineId", vmId }
            });
            _agents.Add(agent);
            _service.WriteConfiguration(new FoglightConfiguration
            {
                Host = "foglight.example", Port = 8443, IsHttpsScheme = true, Path = "console", View = "v1", Mode = "m", AuthenticationToken = "t"
            });

            var url = _service.GetUrlForAgent(agent.Id);

            Assert.StartsWith("https://foglight.example:8443/console?", url);
            Assert.Contains("viewId=v1", url);
            Assert.Contains("mode=m", url);
            Assert.Contains("authToken=t", url);
            Assert.Contains("type=HYPERV", url);
            // The uuid carries the virtual machine id, not the machine's own Id that was used to
            // look it up.
            Assert.Contains("uuid=" + vmId, url);
        }

        [Fact]
        public void NoLinkWithoutConfiguredHostOrForUnknownAgent()
        {
            var agent = InterfaceFake.Create<IProtectedAgent>(new Dictionary<string, object> { { "get_Id", Guid.NewGuid() } });
            _agents.Add(agent);

            // Before any configuration is written there is no host, so no link is made.
            Assert.Null(_service.GetUrlForAgent(agent.Id));

            _service.WriteConfiguration(new FoglightConfiguration { Host = "foglight.example" });
            Assert.Null(_service.GetUrlForAgent(Guid.NewGuid()));
            // With only a host set, the scheme falls back to http, and no port or path appears
            // before the query.
            Assert.Equal("http://foglight.example/", _service.GetUrlForAgent(agent.Id).Split('?')[0]);
        }
    }

    /// <summary>
    /// An object that implements an interface by answering each member from a table; members not
    /// in the table return the default of their type.
    /// </summary>
    internal class InterfaceFake : RealProxy
    {
        private readonly IDictionary<string, object> _answers;
        private readonly IList<object[]> _calls;

        private InterfaceFake(Type type, IDictionary<string, object> answers, IList<object[]> calls) : base(type)
        {
            _answers = answers;
            _calls = calls;
        }

        /// <summary>
        /// Invoke looks every call up in the answers table, so that table must not be null; calls
        /// is optional, and when it is null nothing is logged.
        /// </summary>
        public static T Create<T>(IDictionary<string, object> answers, IList<object[]> calls = null)
        {
            return (T)new InterfaceFake(typeof(T), answers, calls).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            // Each call is logged before its answer is chosen, as an array of the method name
            // followed by the arguments. A property read logs as get_Name and a write as set_Name,
            // which is how the tests match them.
            var call = (IMethodCallMessage)msg;
            var method = (System.Reflection.MethodInfo)call.MethodBase;
            if (_calls != null)
            {
                var entry = new object[call.ArgCount + 1];
                entry[0] = method.Name;
                call.Args.CopyTo(entry, 1);
                _calls.Add(entry);
            }

            object result;
            // Answers match by method name only, so all overloads of one name share one answer. An
            // unanswered value type gets a default instance, while reference types and void get
            // null.
            if (!_answers.TryGetValue(method.Name, out result))
            {
                result = method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }

            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }
}
