/*
 * Event data that carries one CloudCommunicationConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.CloudCommunication
{
    public class CloudCommunicationConfigurationEventArgs : EventArgs
    {
        public CloudCommunicationConfigurationEventArgs(CloudCommunicationConfiguration cloudCommunicationConfiguration)
        {
            CloudCommunicationConfiguration = cloudCommunicationConfiguration;
        }

        /// <summary>
        /// Set only through the constructor, so the reference passed in is the one kept, null
        /// included.
        /// </summary>
        public CloudCommunicationConfiguration CloudCommunicationConfiguration { get; private set; }
    }
}
