/*
 * A read-only view of the cloud communication settings. Its three properties match the fields of
 * CloudCommunicationConfiguration, and an event hands out the configuration on change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.CloudCommunication
{
    public interface ICloudCommunicationConfigurationService
    {
        event EventHandler<CloudCommunicationConfigurationEventArgs> ConfigurationChanged;

        bool IsCloudCommunicationEnabled { get; }

        int EventsSendTimeout { get; }

        int MetadataSendTimeout { get; }
    }
}
