/*
 * Starts or stops the Exchange services on an agent and turns the outcome into job events. Both
 * public calls go through one shared routine. It sends a command request carrying a timeout read
 * from configuration at call time. It then polls the agent's status once per second until the
 * agent reports the command finished, and raises a succeeded or failed event that matches the
 * command. Cancellation is checked before sending and on every poll, and a cancellation seen while
 * polling also asks the agent to cancel its command. Every failure is logged, reported as a failed
 * event and rethrown to the caller.
 */
using System;
using System.Threading;
using Replay.Agent.Contracts.Exchange;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Implementation.Diagnostics;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using WCFClientBase;

namespace Replay.Core.Implementation.Exchange
{
    public class ExchangeServerCommandExecutor : IExchangeServerCommandExecutor
    {
        /// <summary>
        /// Update status interval
        /// </summary>
        public static readonly TimeSpan UpdateStatusInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Exchange operation timeout
        /// </summary>
        private TimeSpan OperationTimeout
        { 
            get 
            {
                // Configuration is read on every access, so a changed setting applies to the next
                // command without recreating the executor. For example, a setting of 5 sends a
                // 5-minute timeout to the agent.
                return TimeSpan.FromMinutes(_exchangeService.ReadConfiguration().NetworkOperationTimeoutMinutes);
            } 
        }

        private readonly IEventGenerator _eventGenerator;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IExchangeService _exchangeService;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        
        public ExchangeServerCommandExecutor(
            IExchangeService exchangeService, 
            IEventGenerator eventGenerator, 
            IWhiteLabelingService whiteLabelingService)
        {
            _eventGenerator = eventGenerator;
            _whiteLabelingService = whiteLabelingService;
            _exchangeService = exchangeService;
        }

        public void StartExchangeServer(Guid agentId, Guid jobId, IAgentClient agentClient, CancellationToken cancellationToken)
        {
            ExecuteExchangeServerCommand(ExchangeServerCommandName.StartServices, agentId, jobId, agentClient, cancellationToken);
        }

        public void StopExchangeServer(Guid agentId, Guid jobId, IAgentClient agentClient, CancellationToken cancellationToken)
        {
            ExecuteExchangeServerCommand(ExchangeServerCommandName.StopServices, agentId, jobId, agentClient, cancellationToken);
        }
        
        /// <summary>
        /// Shared path for both commands: send, poll until finished, then report success. Any
        /// exception, cancellation included, lands in the catch below, where it produces a failed
        /// event and is rethrown.
        /// </summary>
        private void ExecuteExchangeServerCommand(
            ExchangeServerCommandName operation, 
            Guid agentId, 
            Guid jobId, 
            IAgentClient agentClient, 
            CancellationToken cancellationToken)
        {
            try
            {
                // Checking before the request is sent means an already cancelled job never reaches
                // the agent.
                cancellationToken.ThrowIfCancellationRequested();

                _logger.Debug(
                    "Sending a request to perform '{0}' operation of the Exchange server on the agent with id '{1}'",
                    operation,
                    agentId);
                SendExchangeServerCommandRequest(operation, agentClient, OperationTimeout);
                _logger.Info(
                    "Successfully sent a request to perform '{0}' operation of the Exchange server on the agent with id '{1}'",
                    operation,
                    agentId);

                // Blocks until the agent reports the command finished. If the agent's status
                // carries a server exception, that exception is thrown here instead.
                var exchangeServerCommandStatus = GetExchangeServerCommandResult(agentClient, cancellationToken);
                _logger.Info(
                    "Successfully complete the '{0}' operation of the Exchange server on the agent with id '{1}'.\nProcessed services: {2}\nExcluded services: {3}",
                    operation,
                    agentId,
                    string.Join(", ", exchangeServerCommandStatus.ProcessedServices),
                    string.Join(", ", exchangeServerCommandStatus.ExcludedServices));

                ReportOperationSucceeded(exchangeServerCommandStatus, operation, agentId, jobId);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(
                    ex,
                    "Failed to perform '{0}' operation of the Exchange server on the agent with id '{1}'",
                    operation,
                    agentId);

                var exceptionToReport = ex;
                // An unauthorized HTTP response from the agent is taken to mean the agent cannot
                // run restart operations. It is replaced by a NotSupportedException with a
                // localized message naming the white-labeled agent product.
                if (ex is HttpUnauthorizedRequestException)
                {
                    exceptionToReport = new NotSupportedException(SafeFormatter.Format(
                        ExchangeLocalization.Culture,
                        ExchangeLocalization.AgentDoesNotSupportExchangeServerRestartOperations,
                        _whiteLabelingService.WhiteLabelingInfo.AgentProductName));
                }

                // The failed event receives the same exception that is thrown next, so the event
                // and the caller see a matching error.
                ReportOperationFailed(exceptionToReport, operation, agentId, jobId);
                throw exceptionToReport;
            }
        }

        /// <summary>
        /// Only submits the command. Its progress and result are obtained afterwards by polling the
        /// agent.
        /// </summary>
        private static void SendExchangeServerCommandRequest(ExchangeServerCommandName commandName, IAgentClient agentClient, TimeSpan operationTimeout)
        {
            var request = new ExchangeServerCommandRequest
            {
                OperationTimeout = operationTimeout,
                CommandName = commandName
            };

            agentClient.ExecuteExchangeServerRequest(request);
        }

        /// <summary>
        /// Polls the agent until it reports finished. Returns that status when it has no server
        /// exception; otherwise throws the exception the agent reported.
        /// </summary>
        private static ExchangeServerCommandStatus GetExchangeServerCommandResult(IAgentClient agentClient, CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = agentClient.GetExchangeServerCommandStatus();

                    if (result.IsFinished)
                    {
                        // A finished status that carries a server exception is turned into a
                        // throw, so the caller's catch reports it as a failure instead of a
                        // success.
                        if (result.FailureReason != null && result.FailureReason.ServerException != null)
                        {
                            throw result.FailureReason.ServerException.Exception;
                        }

                        return result;
                    }

                    // Returns early when the token is cancelled; the check at the top of the next
                    // iteration then leaves the loop.
                    cancellationToken.WaitHandle.WaitOne(UpdateStatusInterval);
                }
            }
            catch (OperationCanceledException)
            {
                // The agent is asked to cancel only when this token was actually cancelled. An
                // OperationCanceledException from any other source is rethrown without sending a
                // cancel.
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Debug("Exchange Server operation was canceled. Cancelling operation on the agent");
                    agentClient.CancelExchangeServerCommand();
                }

                throw;
            }
        }

        /// <summary>
        /// The event records how many services were processed or excluded, not their names. A
        /// command value other than start or stop raises no event.
        /// </summary>
        private void ReportOperationSucceeded(ExchangeServerCommandStatus result, ExchangeServerCommandName operation, Guid agentId, Guid jobId)
        {
            var details = new ExchangeServerEventDetailsInfo(agentId, jobId)
                {
                    ProcessedServices = result.ProcessedServices.Count,
                    ExcludedServices = result.ExcludedServices.Count
                };

            switch (operation)
            {
                case ExchangeServerCommandName.StartServices:
                    GenerateEvent<ExchangeServerStartSucceededEvent>(details);
                    break;
                case ExchangeServerCommandName.StopServices:
                    GenerateEvent<ExchangeServerStopSucceededEvent>(details);
                    break;
            }
        }

        /// <summary>
        /// The exception is converted to server error details for the event. As with success, only
        /// start and stop commands produce an event.
        /// </summary>
        private void ReportOperationFailed(Exception exception, ExchangeServerCommandName operation, Guid agentId, Guid jobId)
        {
            var details = new ExchangeServerEventDetailsInfo(agentId, jobId)
                {
                    ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(exception)
                };

            switch (operation)
            {
                case ExchangeServerCommandName.StartServices:
                    GenerateEvent<ExchangeServerStartFailedEvent>(details);
                    break;
                case ExchangeServerCommandName.StopServices:
                    GenerateEvent<ExchangeServerStopFailedEvent>(details);
                    break;
            }
        }

        /// <summary>
        /// Fixes the details type, so the report methods only have to choose the event type.
        /// </summary>
        private void GenerateEvent<TEvent>(ExchangeServerEventDetailsInfo detailsInfo)
            where TEvent : EventBase<ExchangeServerEventDetailsInfo>, new()
        {
            _eventGenerator.GenerateEvent<TEvent, ExchangeServerEventDetailsInfo>(detailsInfo);
        }
    }
}
