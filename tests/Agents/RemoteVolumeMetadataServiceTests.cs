/*
 * Checks how UpdateVolumeAssociationsAndPhysicalPaths turns missing or failing guest access into a
 * virtual machine's application support status. Each test passes fresh machine metadata with
 * support on or off, the guest credentials, a WMI connection or null, and a volume map or null. It
 * then reads IsEnabled and ErrorDetails back.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Implementation.ApplicationSupport;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    public class RemoteVolumeMetadataServiceTests
    {
        /// <summary>
        /// Every dependency is an interface fake with an empty answer table, so every call on them
        /// returns null or a default value.
        /// </summary>
        private readonly RemoteVolumeMetadataService _service = new RemoteVolumeMetadataService(
            InterfaceFake.Create<IWmiWrapperFactory>(new Dictionary<string, object>()),
            InterfaceFake.Create<IRemoteExchangeMetadataService>(new Dictionary<string, object>()),
            InterfaceFake.Create<IRemoteSqlMetadataService>(new Dictionary<string, object>()));

        private static AgentMetadataVirtualMachine VirtualMachine(bool applicationSupportEnabled)
        {
            return new AgentMetadataVirtualMachine
            {
                AgentId = Guid.NewGuid(),
                ApplicationSupportStatus = new ApplicationSupportStatus { IsEnabled = applicationSupportEnabled },
            };
        }

        private static MetadataCredentials GuestCredentials()
        {
            return new MetadataCredentials { DefaultCredentials = new BaseCredentials { UserName = "administrator", PasswordDecrypted = "secret" } };
        }

        [Fact]
        public void WithoutGuestCredentialsApplicationSupportIsSwitchedOff()
        {
            var metadata = VirtualMachine(true);

            // A user name without a password counts as no guest credentials: support is turned off
            // and no error is recorded.
            _service.UpdateVolumeAssociationsAndPhysicalPaths(metadata, null, new MetadataCredentials { DefaultCredentials = new BaseCredentials { UserName = "administrator" } }, null);

            Assert.False(metadata.ApplicationSupportStatus.IsEnabled);
            Assert.Null(metadata.ApplicationSupportStatus.ErrorDetails);
        }

        [Fact]
        public void WithoutAGuestConnectionTheAddressErrorIsRecordedAndSupportStaysOn()
        {
            var metadata = VirtualMachine(false);

            // With a full user name and password but no WMI connection, support goes from off to
            // on and the failure is stored as a non-empty error message.
            _service.UpdateVolumeAssociationsAndPhysicalPaths(metadata, null, GuestCredentials(), null);

            Assert.True(metadata.ApplicationSupportStatus.IsEnabled);
            Assert.False(string.IsNullOrEmpty(metadata.ApplicationSupportStatus.ErrorDetails.Message));
        }

        [Fact]
        public void AFailingVolumeMapRecordsTheErrorAndKeepsTheEnablement()
        {
            var metadata = VirtualMachine(false);
            var wmi = InterfaceFake.Create<IWmiWrapper>(new Dictionary<string, object> { { "get_HostName", "guest" } });

            // The volume map's Build throws, so support stays off as it was passed in, and the
            // exception's message becomes the error details.
            _service.UpdateVolumeAssociationsAndPhysicalPaths(metadata, wmi, GuestCredentials(), new FailingVolumeMap());

            Assert.False(metadata.ApplicationSupportStatus.IsEnabled);
            Assert.Equal("The guest refused the query", metadata.ApplicationSupportStatus.ErrorDetails.Message);
        }

        /// <summary>
        /// Only Build fails with the message the test checks, and the other members throw
        /// NotSupportedException. A matching message therefore shows that Build's failure is the
        /// one recorded.
        /// </summary>
        private class FailingVolumeMap : IWin32VolumeMap
        {
            public void Build(IWmiWrapper defaultWmiWrapper, AgentMetadata metadata)
            {
                throw new InvalidOperationException("The guest refused the query");
            }

            public IEnumerable<string> FindWin32VolumeDisplayNames(Volume volumeMetadata)
            {
                throw new NotSupportedException();
            }

            public VolumeName FindVolumeName(string path)
            {
                throw new NotSupportedException();
            }

            public string ReplacePathRoot(string path)
            {
                throw new NotSupportedException();
            }
        }
    }
}
