/*
 * Builds the callback settings from a fixed list of network adapters, the Core id and the service
 * host's base address. The tests expect only connected, enabled adapters to be used, with loopback
 * left out. Private addresses come first and the first one becomes the preferred address. The port
 * comes from the base address. With no connected address, Create must throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Core.Implementation.CoreCallback;
using Replay.ServiceHost.Contracts.Hosting;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class CoreCallbackServiceConfigurationFactoryTests
    {
        [Fact]
        public void CallbackSettingsListConnectedAddressesWithInternalOnesPreferred()
        {
            var coreId = Guid.NewGuid();
            // Adapters in order: connected and enabled with two addresses, disconnected, connected
            // but disabled, and connected with loopback only. Only the first adapter's addresses
            // are expected in the result.
            var metadataService = new AdaptersMetadataService(
                Adapter(NetworkConnectionStatus.Connected, true, "8.8.4.4", "192.168.1.5"),
                Adapter(NetworkConnectionStatus.Disconnected, true, "10.10.0.1"),
                Adapter(NetworkConnectionStatus.Connected, false, "10.10.0.2"),
                Adapter(NetworkConnectionStatus.Connected, true, "127.0.0.1"));
            var applicationId = InterfaceFake.Create<IApplicationIdService>(new Dictionary<string, object> { { "get_CoreId", coreId } });
            var host = InterfaceFake.Create<IServiceHost>(new Dictionary<string, object>
            {
                { "get_Configuration", new ServiceHostConfiguration { ServiceBaseAddress = "http://core:8006/ralridor" } }
            });

            var configuration = new CoreCallbackServiceConfigurationFactory(metadataService, applicationId, host).Create();

            Assert.Equal(coreId.ToString(), configuration.CoreId);
            Assert.Equal(8006u, configuration.Port);
            Assert.True(configuration.PerformCallback);
            Assert.Equal(new[] { "192.168.1.5", "8.8.4.4" }, configuration.IPAddressCollection.Select(x => x.IPAddress).ToArray());
            Assert.Equal("192.168.1.5", configuration.PreferableIPAddress);
        }

        [Fact]
        public void NoConnectedAddressFailsTheSettings()
        {
            // The only adapter is enabled but disconnected, so there is no usable address.
            var metadataService = new AdaptersMetadataService(Adapter(NetworkConnectionStatus.Disconnected, true, "10.10.0.1"));
            var applicationId = InterfaceFake.Create<IApplicationIdService>(new Dictionary<string, object> { { "get_CoreId", Guid.NewGuid() } });
            var host = InterfaceFake.Create<IServiceHost>(new Dictionary<string, object>
            {
                { "get_Configuration", new ServiceHostConfiguration { ServiceBaseAddress = "http://core:8006/ralridor" } }
            });

            Assert.Throws<InvalidOperationException>(() => new CoreCallbackServiceConfigurationFactory(metadataService, applicationId, host).Create());
        }

        private static NetworkAdapter Adapter(NetworkConnectionStatus status, bool enabled, params string[] addresses)
        {
            return new NetworkAdapter { Status = status, IsEnabled = enabled, IPAddresses = addresses.ToList() };
        }

        /// <summary>
        /// A hand-written ICommonMetadataService. Only GetCommonMetadata works; every other member
        /// throws NotSupportedException, so a test fails at once if the factory calls one.
        /// </summary>
        private class AdaptersMetadataService : ICommonMetadataService
        {
            private readonly NetworkAdapter[] _adapters;

            public AdaptersMetadataService(params NetworkAdapter[] adapters)
            {
                _adapters = adapters;
            }

            /// <summary>
            /// Replaces the adapters of the metadata it is given with the fixed list and ignores
            /// retrieveAgentDescriptorSummary.
            /// </summary>
            public void GetCommonMetadata(CommonMetadata metadata, bool retrieveAgentDescriptorSummary = false)
            {
                metadata.NetworkAdapters = new NetworkAdapterCollection(_adapters);
            }

            public System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> GetVolumeComponentsFromAgentMetadata(AgentMetadata agentMetadata) { throw new System.NotSupportedException(); }

            public System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> GetVolumeComponentsFromVolumes(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.Storage.Volume> volumes) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeGroupsCollection GetVolumeGroupsFromVolumes(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.Storage.Volume> volumes, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> volumeComponents, bool isVolumeGroupingEnabled) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeGroupsCollection GetAllVolumeGroups(AgentMetadata agentMetadata, System.Collections.Generic.IEnumerable<Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents> volumeComponents) { throw new System.NotSupportedException(); }

            public Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents GetOracleServerComponentsForVolume(AgentMetadata agentMetadata, Replay.Common.Contracts.Metadata.Storage.VolumeName volumeName, Replay.Common.Contracts.Metadata.VolumeGroups.VolumeComponents volumeComponents) { throw new System.NotSupportedException(); }
        }
    }
}
