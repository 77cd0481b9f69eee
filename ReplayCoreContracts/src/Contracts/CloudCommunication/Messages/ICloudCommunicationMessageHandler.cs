/*
 * A handler for cloud messages that declares which message types it takes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cloud.Common.Contracts.Common;

namespace Replay.Core.Contracts.CloudCommunication.Messages
{
    public interface ICloudCommunicationMessageHandler
    {
        IEnumerable<Type> SupportedMessageTypes { get; }

        /// <summary>
        /// Receives the message as the base CloudMessage type.
        /// </summary>
        void HandleMessage(CloudMessage cloudMessage);
    }
}
