using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;

using Cloud.Common.Contracts.Commands;
using Cloud.Common.Contracts.Common;
using Cloud.Common.Contracts.Transfers;
using Cloud.Common.Communication.Wcf;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.CloudCommunication;
using Replay.Core.Contracts.CloudCommunication.Messages;
using Replay.Core.Contracts.Transfer;
using Replay.Logging;

namespace Replay.Core.Implementation.CloudCommunication.Messages.Handlers
{
    /// <summary>
    /// The force transfer handler.
    /// </summary>
    public class ForceTransferHandler : ICloudCommunicationMessageHandler
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The transfer requester.
        /// </summary>
        private readonly ITransferRequester _transferRequester;

        /// <summary>
        /// The commands service channel.
        /// </summary>
        private readonly Lazy<ICommandsService> _commandsServiceChannel;

        /// <summary>
        /// Initializes a new instance of the <see cref="ForceTransferHandler" /> class.
        /// </summary>
        /// <param name="transferRequester">The transfer requester.</param>
        /// <param name="commandsServiceChannelFactory">The commands service channel factory.</param>
        /// <param name="cloudCertificateService">The cloud certificate service.</param>
        public ForceTransferHandler(ITransferRequester transferRequester, ICloudChannelFactory<ICommandsService> commandsServiceChannelFactory, ICloudCertificateService cloudCertificateService)
        {
            _transferRequester = transferRequester;
            // The channel is created on first use, not in the constructor, so the certificate
            // lookup and connection happen only when a command arrives. PublicationOnly means a
            // failed creation is not cached and is retried on the next access.
            _commandsServiceChannel = new Lazy<ICommandsService>(() => commandsServiceChannelFactory.CreateChannel(cloudCertificateService.GetCloudCertificate(CancellationToken.None)), LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Gets the supported message types.
        /// </summary>
        public IEnumerable<Type> SupportedMessageTypes
        {
            get
            {
                return new[] { typeof(ForceTransferMessage) };
            }
        }

        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="cloudMessage">The cloud message.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should not fail here.")]
        public void HandleMessage(CloudMessage cloudMessage)
        {
            Logger.Debug("Processing of Force Transfer command.");
            // Safe only because SupportedMessageTypes lists ForceTransferMessage alone; another
            // message type here throws InvalidCastException.
            var message = (ForceTransferMessage)cloudMessage;
            // Reported before the try block, so a failure to mark the command in progress
            // propagates to the caller and no transfer is forced.
            _commandsServiceChannel.Value.SetInProgress(message.CommandId);
            try
            {
                // The agent ids are copied into an array so the collection does not depend on
                // later changes to the message.
                var agentCollection = new AgentIdsCollection(message.AgentIds.ToArray());
                _transferRequester.ForceAllTransfers(agentCollection, message.ForceBase);
            }
            catch (Exception e)
            {
                Logger.WarnException(e, "Failed to force snapshot from cloud.");
                // The command is closed as failed with the exception text, and the early return
                // keeps it from also being marked completed.
                _commandsServiceChannel.Value.SetFailed(message.CommandId, e.Message);
                return;
            }

            // Reached only when ForceAllTransfers returns without throwing.
            _commandsServiceChannel.Value.SetCompleted(message.CommandId);
        }
    }
}
