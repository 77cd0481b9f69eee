/*
 * Checks the starting and stopping of an agent's Exchange services through
 * ExchangeServerCommandExecutor with faked service, event generator and agent client. The
 * constructor captures every request that reaches ExecuteExchangeServerRequest. The status fake
 * decides the outcome of the poll, and RaisedEvents reads the event types from the recorded
 * GenerateEvent calls.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.Exchange;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Implementation.Exchange;
using WCFClientBase;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// Start or stop of the Exchange services of an agent (used by the rollback job): the command goes to the agent,
    /// the Core polls its status and raises a succeeded or failed event.
    /// </summary>
    public class ExchangeServerCommandExecutorTests
    {
        private readonly Fake<IExchangeService> _exchangeService = new Fake<IExchangeService>();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        private readonly Fake<IAgentClient> _agentClient = new Fake<IAgentClient>();
        private readonly ExchangeServerCommandExecutor _executor;
        /// <summary>
        /// Stays null unless a command reaches the agent; the cancelled test relies on that.
        /// </summary>
        private ExchangeServerCommandRequest _sentRequest;

        public ExchangeServerCommandExecutorTests()
        {
            // 7 minutes here must come back as the request's OperationTimeout.
            _exchangeService.Returns("ReadConfiguration", new ExchangeServiceConfiguration { NetworkOperationTimeoutMinutes = 7 });
            _agentClient.On("ExecuteExchangeServerRequest", args => { _sentRequest = (ExchangeServerCommandRequest)args[0]; return null; });
            _executor = new ExchangeServerCommandExecutor(_exchangeService.Object, _eventGenerator.Object, new Fake<IWhiteLabelingService>().Object);
        }

        private Type[] RaisedEvents()
        {
            // GenerateEvent is generic, and its first type argument is the event type, listed in
            // call order.
            return _eventGenerator.Methods.Where(m => m.Name == "GenerateEvent").Select(m => m.GetGenericArguments()[0]).ToArray();
        }

        [Fact]
        public void StopSendsTheCommandWithTheConfiguredTimeoutAndReportsTheProcessedServices()
        {
            ExchangeServerEventDetailsInfo details = null;
            _eventGenerator.On("GenerateEvent", args => { details = (ExchangeServerEventDetailsInfo)args[0]; return null; });
            // The status is finished on the first poll. Its two processed services and zero
            // excluded ones become the counts in the event details.
            _agentClient.Returns("GetExchangeServerCommandStatus", new ExchangeServerCommandStatus
            {
                IsFinished = true,
                ProcessedServices = new StringCollection { "MSExchangeIS", "MSExchangeRepl" },
                ExcludedServices = new StringCollection()
            });
            var agentId = Guid.NewGuid();

            _executor.StopExchangeServer(agentId, Guid.NewGuid(), _agentClient.Object, CancellationToken.None);

            Assert.Equal(ExchangeServerCommandName.StopServices, _sentRequest.CommandName);
            Assert.Equal(TimeSpan.FromMinutes(7), _sentRequest.OperationTimeout);
            Assert.Equal(new[] { typeof(ExchangeServerStopSucceededEvent) }, RaisedEvents());
            Assert.Equal(2, details.ProcessedServices);
            Assert.Equal(0, details.ExcludedServices);
        }

        [Fact]
        public void AFailureReportedByTheAgentIsThrownAndRaisesTheFailedEvent()
        {
            // The agent reports a ServerError built from an exception. The executor throws an
            // InvalidOperationException with the same message and raises the start-failed event.
            _agentClient.Returns("GetExchangeServerCommandStatus", new ExchangeServerCommandStatus
            {
                IsFinished = true,
                FailureReason = new ServerError(new InvalidOperationException("service MSExchangeIS did not start"))
            });

            var thrown = Assert.Throws<InvalidOperationException>(
                () => _executor.StartExchangeServer(Guid.NewGuid(), Guid.NewGuid(), _agentClient.Object, CancellationToken.None));

            Assert.Equal("service MSExchangeIS did not start", thrown.Message);
            Assert.Equal(new[] { typeof(ExchangeServerStartFailedEvent) }, RaisedEvents());
        }

        [Fact]
        public void ACancelledCommandIsNeverSentButStillReportedAsFailed()
        {
            // The token is cancelled before the call, so the command is never sent, yet the
            // stop-failed event is still raised.
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();

            Assert.Throws<OperationCanceledException>(
                () => _executor.StopExchangeServer(Guid.NewGuid(), Guid.NewGuid(), _agentClient.Object, cancelled.Token));

            Assert.Null(_sentRequest);
            Assert.Equal(new[] { typeof(ExchangeServerStopFailedEvent) }, RaisedEvents());
        }
    }
}
