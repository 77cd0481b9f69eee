/*
 * Builds a fully populated VolumeImageHeader and stores it under the "header" key of a
 * CustomMetadataSpecification. It round-trips the specification through the shared protobuf type
 * model in a memory stream. It then checks that nested parts survive: the replay info, component
 * states, pin flag, and the agent metadata with its concrete type and volumes.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Components;
using Replay.Core.Implementation.DedupeVolumeManager;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// A recovery point's header is kept in a repository as the "header" custom metadata of its version, stored with the Core's protobuf type model.
    /// </summary>
    public class VolumeImageHeaderStorageTests
    {
        [Fact]
        public void AHeaderWithItsMetadataIsReadBackAsItWasWritten()
        {
            var id = Guid.NewGuid();
            // The metadata is a Hyper-V virtual machine subtype held in the base-typed Metadata
            // property. The IsType check below fails if only the base type comes back.
            var metadata = new AgentMetadataHyperVVirtualMachine { HostName = "web01", VirtualMachineId = id, ApplicationSupportStatus = new ApplicationSupportStatus { IsEnabled = true } };
            metadata.Volumes.Add(new Volume { Name = new VolumeName(@"\\?\Volume{1}\", "C:"), DisplayName = "C:" });
            var header = new VolumeImageHeader
            {
                Name = new VolumeName(@"\\?\Volume{1}\", "C:"),
                DisplayName = "C:",
                ReplayInfo = new ReplayInfo { Id = id, Number = 7, PreviousImageNumber = 6 },
                Metadata = metadata,
                VolumeImageComponents = new VolumeImageComponents { VolumeState = RecoveryPointComponentStates.Passed, VolumeGroupDisplayName = "C:" },
                IsPinned = true
            };
            var stored = new CustomMetadataSpecification();
            stored.CustomMetadata["header"] = header;

            CustomMetadataSpecification read;
            using (var stream = new MemoryStream())
            {
                ProtoBufTypeModel.TypeModel.Serialize(stream, stored);
                // Rewinding is required, because after Serialize the position is at the end and
                // reading from there would find nothing.
                stream.Position = 0;
                // Passing null as the instance lets the model create a new object of the requested
                // type.
                read = (CustomMetadataSpecification)ProtoBufTypeModel.TypeModel.Deserialize(stream, null, typeof(CustomMetadataSpecification));
            }

            // CustomMetadata holds values as object, so the cast only succeeds if the concrete
            // header type was restored.
            var back = (VolumeImageHeader)read.CustomMetadata["header"];
            Assert.Equal("C:", back.DisplayName);
            Assert.Equal(@"\\?\Volume{1}\", back.Name.GuidName);
            // Number is unsigned, so the expected value is written as 7U; Assert.Equal needs both
            // arguments to be the same type.
            Assert.Equal(7U, back.ReplayInfo.Number);
            Assert.Equal(id, back.ReplayInfo.Id);
            Assert.True(back.IsPinned);
            Assert.Equal(RecoveryPointComponentStates.Passed, back.VolumeImageComponents.VolumeState);
            var backMetadata = Assert.IsType<AgentMetadataHyperVVirtualMachine>(back.Metadata);
            Assert.Equal("web01", backMetadata.HostName);
            Assert.Equal(id, backMetadata.VirtualMachineId);
            Assert.True(backMetadata.ApplicationSupportStatus.IsEnabled);
            Assert.Equal("C:", Assert.Single(backMetadata.Volumes).DisplayName);
        }
    }
}
