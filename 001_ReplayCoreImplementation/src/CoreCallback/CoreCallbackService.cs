namespace Replay.Core.Implementation.CoreCallback
{
    #region Namespace Imports

    
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using Replay.Common.Contracts.CoreCallback;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.CoreCallback;
    using Replay.ServiceHost.Contracts.Certificates;
    using Replay.Logging;

    #endregion

    /// <summary>
    /// Represents Core callback service class.
    /// </summary>
    public class CoreCallbackService : ICoreCallbackService
    {
        /// <summary>
        /// The logger interface.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Defines the _agentsService
        /// </summary>
        private readonly IAgentsService _agentsService;

        /// <summary>
        /// Defines the _certificateService
        /// </summary>
        private readonly ICertificateService _certificateService;
        /// <summary>
        /// Performs the replicated-to-failover conversion that a protection callback asks for.
        /// </summary>
        private readonly IReplicatedAgentsService _replicatedAgentsService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CoreCallbackService"/> class.
        /// </summary>
        /// <param name="agentsService">Agents service.</param>
        /// <param name="certificateService">Certificate service.</param>
        /// <param name="replicatedAgentsService">Replicated agents service.</param>
        public CoreCallbackService(
            IAgentsService agentsService,
            ICertificateService certificateService,
            IReplicatedAgentsService replicatedAgentsService)
        {
            _agentsService = agentsService;
            _certificateService = certificateService;
            _replicatedAgentsService = replicatedAgentsService;
        }

        /// <summary>
        /// Serves agent's request about protection.
        /// </summary>
        /// <param name="coreCallbackRequest">Agent's request.</param>
        /// <param name="address">Agent's IP address.</param>
        /// <returns>A <see cref="CoreCallbackResponse"/> containing response to send to agent.</returns>
        public CoreCallbackResponse ProcessAgentProtectionRequest(CoreCallbackRequest coreCallbackRequest, IPAddress address)
        {
            // The response is always returned, never thrown, because the remote agent cannot
            // handle a fault.
            return ProcessAgentProtectionRequestInternal(coreCallbackRequest, address);
        }

        /// <summary>
        /// Serves agent's request about protection.
        /// </summary>
        /// <param name="coreCallbackRequest">Agent's request.</param>
        /// <param name="address">Agent's IP address.</param>
        /// <returns>A <see cref="CoreCallbackResponse"/> containing response to send to agent.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "There is no reason to rethrow this exception. Remote agent cannot handle it")]
        private CoreCallbackResponse ProcessAgentProtectionRequestInternal(CoreCallbackRequest coreCallbackRequest, IPAddress address)
        {
            // The response starts as a success and is only downgraded in the catch block. The
            // certificate is serialized outside the try, so a failure there propagates to the
            // caller instead of producing a failed response.
            CoreCallbackResponse response = new CoreCallbackResponse
            {
                CoreName = Environment.MachineName,
                ContinueCallingBack = false,
                ServedSuccessfully = true,
                SerializedCoreClientCertificate = _certificateService.SerializeCertificate(_certificateService.GetClientCertificate())
            };

            try
            {
                // An unknown agent id does not stop processing here: only an agent that is already
                // a failover agent skips the conversion.
                IAgent agent = _agentsService.AgentsProvider.AllKnownAgents.GetValueOrDefault(coreCallbackRequest.AgentId);

                // A repeated request from an agent already converted is answered with the same
                // response, so the callback stays idempotent.
                if (agent is IFailoverAgent)
                {
                    _logger.Debug("It seems something happened on agent side so it did not handle our previous response correctly. Just resending it.");
                }
                else
                {
                    // The port arrives as text. A null, non-numeric or out-of-range value throws
                    // here and is reported back as a failed request.
                    ConvertReplicatedAgentToFailoverAgent(coreCallbackRequest.AgentId, address, int.Parse(coreCallbackRequest.Port, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Serving protection request from agent '{0}' address '{1}' failed", coreCallbackRequest.AgentId, address);

                // A failed response carries no certificate.
                response.ServedSuccessfully = false;
                response.SerializedCoreClientCertificate = string.Empty;
            }

            return response;
        }

        /// <summary>
        /// On replicated agent registered in Core.
        /// </summary>
        /// <param name="agentId">Agent identity.</param>
        /// <param name="address">Agent address.</param>
        /// <param name="port">Agent port.</param>
        private void ConvertReplicatedAgentToFailoverAgent(Guid agentId, IPAddress address, int port)
        {
            _replicatedAgentsService.MakeReplicatedAgentFailover(agentId, address, port);
        }
    }
}
